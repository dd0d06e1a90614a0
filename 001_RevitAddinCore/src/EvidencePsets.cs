/*
 * Holds the four declared evidence property sets, each tied to one binding category, and answers
 * three lookups about them. HomeOf turns a Revit category name into the pset bound there by
 * comparing it with CategoryName's text, and ValueOf says which JSON kind each property must
 * carry. Parameters gathers every Revit parameter name the psets write. Static fields initialize
 * in textual order, so Definitions must stay below the four pset fields, and Parameters below
 * Definitions. If Definitions moved above them, it would capture unset defaults.
 */
namespace RevitAddin.Core;

/// <summary>
/// The declared evidence property sets, each bound to the one Revit category
/// that hosts it, and the kind of value each non-text property holds.
/// </summary>
public static class EvidencePsets
{
    public const string DamperPsetName = "FennoRa_Damper";
    /// <summary>
    /// HomeOf matches these category strings with ordinal, case-sensitive equality. A category
    /// spelled any other way has no home pset, so every pset it carries is refused as stray.
    /// </summary>
    public const string DuctAccessoriesCategory = "Duct Accessories";
    public const string FireAlarmDevicePsetName = "FennoRa_FireAlarmDevice";
    public const string FireAlarmDevicesCategory = "Fire Alarm Devices";
    public const string DuctSystemsCategory = "Duct Systems";
    public const string DuctSystemPsetName = "FennoRa_DuctSystem";
    public const string PlumbingDrainPsetName = "FennoRa_PlumbingDrain";
    public const string PlumbingFixturesCategory = "Plumbing Fixtures";

    /// <summary>The kind of value one property of <paramref name="pset" /> holds; text unless declared otherwise.</summary>
    public static EvidenceValue ValueOf(IfcUserDefinedPsets.PsetDefinition pset, string key)
    {
        // A pset with no NonTextValues entry treats every property as Text.
        var values = NonTextValues.GetValueOrDefault(pset.Name);
        // A key missing from the pset's entry is also Text. For example, ValueOf(Damper, "kind")
        // gives Text, while ValueOf(Damper, "fire_rating_hours") gives Number.
        return values is null ? EvidenceValue.Text : values.GetValueOrDefault(key, EvidenceValue.Text);
    }

    /// <summary>The Revit category name a binding category stands for.</summary>
    public static string CategoryName(PsetBindingCategory category) => category switch
    {
        PsetBindingCategory.DuctAccessories => DuctAccessoriesCategory,
        PsetBindingCategory.FireAlarmDevices => FireAlarmDevicesCategory,
        PsetBindingCategory.DuctSystems => DuctSystemsCategory,
        PsetBindingCategory.PlumbingFixtures => PlumbingFixturesCategory,
    };

    /// <summary>The pset bound to <paramref name="category" />, or none.</summary>
    public static IfcUserDefinedPsets.PsetDefinition? HomeOf(string category) =>
        Definitions
            .Where(pset => pset.BindsOnlyTo is { } bound && CategoryName(bound) == category)
            .Cast<IfcUserDefinedPsets.PsetDefinition?>()
            .FirstOrDefault();

    /// <summary>
    /// Each property key here must be spelled exactly as it is in NonTextValues. Otherwise ValueOf
    /// falls back to Text, and a declared JSON number or boolean for that key renders to no text
    /// and is refused.
    /// </summary>
    public static readonly IfcUserDefinedPsets.PsetDefinition Damper = new(
        DamperPsetName,
        IfcUserDefinedPsets.Scope.Instance,
        ["IfcDamper", "IfcFlowController", "IfcBuildingElementProxy"],
        [
            new IfcUserDefinedPsets.PropertyDefinition("kind", "Text", "FennoRa_Damper_Kind"),
            new IfcUserDefinedPsets.PropertyDefinition("fire_rating_hours", "Text", "FennoRa_Damper_FireRatingHours"),
            new IfcUserDefinedPsets.PropertyDefinition("leakage_class", "Text", "FennoRa_Damper_LeakageClass"),
            new IfcUserDefinedPsets.PropertyDefinition("elevated_temperature_f", "Text", "FennoRa_Damper_ElevatedTemperatureF"),
            new IfcUserDefinedPsets.PropertyDefinition("actuation_temperature_f", "Text", "FennoRa_Damper_ActuationTemperatureF"),
            new IfcUserDefinedPsets.PropertyDefinition("in_smoke_control_system", "Text", "FennoRa_Damper_InSmokeControlSystem"),
            new IfcUserDefinedPsets.PropertyDefinition("normal_duct_temperature_f", "Text", "FennoRa_Damper_NormalDuctTemperatureF"),
            new IfcUserDefinedPsets.PropertyDefinition("smoke_detector_at_damper", "Text", "FennoRa_Damper_SmokeDetectorAtDamper"),
            new IfcUserDefinedPsets.PropertyDefinition("source", "Text", "FennoRa_Damper_Source"),
        ],
        false,
        false,
        null,
        PsetBindingCategory.DuctAccessories);

    /// <summary>
    /// The keys "kind", "source" and "classification_confirmed" repeat across psets. They stay
    /// separate because NonTextValues is keyed by pset name first, so classification_confirmed is
    /// YesNo here without affecting any other pset's "kind".
    /// </summary>
    public static readonly IfcUserDefinedPsets.PsetDefinition FireAlarmDevice = new(
        FireAlarmDevicePsetName,
        IfcUserDefinedPsets.Scope.Instance,
        ["IfcAlarm", "IfcSensor", "IfcDistributionControlElement", "IfcBuildingElementProxy"],
        [
            new IfcUserDefinedPsets.PropertyDefinition("kind", "Text", "FennoRa_FireAlarmDevice_Kind"),
            new IfcUserDefinedPsets.PropertyDefinition("coverage", "Text", "FennoRa_FireAlarmDevice_Coverage"),
            new IfcUserDefinedPsets.PropertyDefinition("classification_confirmed", "Text", "FennoRa_FireAlarmDevice_ClassificationConfirmed"),
            new IfcUserDefinedPsets.PropertyDefinition("source", "Text", "FennoRa_FireAlarmDevice_Source"),
            new IfcUserDefinedPsets.PropertyDefinition("mounting", "Text", "FennoRa_FireAlarmDevice_Mounting"),
            new IfcUserDefinedPsets.PropertyDefinition("top_offset_m", "Text", "FennoRa_FireAlarmDevice_TopOffsetM"),
        ],
        false,
        false,
        null,
        PsetBindingCategory.FireAlarmDevices);

    /// <summary>
    /// Its binding category is DuctSystems, the one case where WhereDeclared names the MepSystem
    /// its duct runs name instead of a family. A stray FennoRa_DuctSystem on any other category is
    /// therefore told to move onto that system.
    /// </summary>
    public static readonly IfcUserDefinedPsets.PsetDefinition DuctSystem = new(
        DuctSystemPsetName,
        IfcUserDefinedPsets.Scope.Instance,
        ["IfcSystem", "IfcDistributionSystem"],
        [
            new IfcUserDefinedPsets.PropertyDefinition("normal_temperature_f", "Text", "FennoRa_DuctSystem_NormalTemperatureF"),
            new IfcUserDefinedPsets.PropertyDefinition("source", "Text", "FennoRa_DuctSystem_Source"),
        ],
        false,
        false,
        null,
        PsetBindingCategory.DuctSystems);

    /// <summary>
    /// Only classification_confirmed is non-text here. A declared true or false becomes "true" or
    /// "false", and a JSON null clears the parameter to empty text.
    /// </summary>
    public static readonly IfcUserDefinedPsets.PsetDefinition PlumbingDrain = new(
        PlumbingDrainPsetName,
        IfcUserDefinedPsets.Scope.Instance,
        ["IfcSanitaryTerminal", "IfcWasteTerminal", "IfcFlowTerminal", "IfcBuildingElementProxy"],
        [
            new IfcUserDefinedPsets.PropertyDefinition("kind", "Text", "FennoRa_PlumbingDrain_Kind"),
            new IfcUserDefinedPsets.PropertyDefinition("classification_confirmed", "Text", "FennoRa_PlumbingDrain_ClassificationConfirmed"),
            new IfcUserDefinedPsets.PropertyDefinition("source", "Text", "FennoRa_PlumbingDrain_Source"),
        ],
        false,
        false,
        null,
        PsetBindingCategory.PlumbingFixtures);

    /// <summary>Every declared evidence pset.</summary>
    public static IReadOnlyList<IfcUserDefinedPsets.PsetDefinition> Definitions { get; } =
        [Damper, FireAlarmDevice, DuctSystem, PlumbingDrain];

    /// <summary>
    /// This table decides the rendering. The "Text" strings in the property definitions are not
    /// consulted by ValueOf. For example, a Damper fire_rating_hours of 2 renders as "2", while the
    /// string "2" matches no case in TextOf and is refused as missing.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, EvidenceValue>> NonTextValues =
        new(StringComparer.Ordinal)
        {
            [DamperPsetName] = new(StringComparer.Ordinal)
            {
                ["fire_rating_hours"] = EvidenceValue.Number,
                ["elevated_temperature_f"] = EvidenceValue.Number,
                ["actuation_temperature_f"] = EvidenceValue.Number,
                ["in_smoke_control_system"] = EvidenceValue.YesNo,
                ["normal_duct_temperature_f"] = EvidenceValue.Number,
                ["smoke_detector_at_damper"] = EvidenceValue.YesNo,
            },
            [FireAlarmDevicePsetName] = new(StringComparer.Ordinal)
            {
                ["classification_confirmed"] = EvidenceValue.YesNo,
                ["top_offset_m"] = EvidenceValue.Number,
            },
            [DuctSystemPsetName] = new(StringComparer.Ordinal)
            {
                ["normal_temperature_f"] = EvidenceValue.Number,
            },
            [PlumbingDrainPsetName] = new(StringComparer.Ordinal)
            {
                ["classification_confirmed"] = EvidenceValue.YesNo,
            },
        };

    /// <summary>Every Revit parameter the declared psets write.</summary>
    public static IReadOnlySet<string> Parameters { get; } =
        Definitions
            .SelectMany(pset => pset.Properties)
            .Select(property => property.RevitParameter)
            .ToHashSet(StringComparer.Ordinal);
}
