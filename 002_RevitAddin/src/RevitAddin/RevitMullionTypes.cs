using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reads mullion types into the pure core's records — the only place a Revit
/// <see cref="MullionType"/> is decomposed.
/// </summary>
internal static class RevitMullionTypes
{
    /// <summary>
    /// The six wall-type parameters naming the mullion type held at each slot:
    /// interior, border 1 and border 2 for grid 1 (the vertical mullions), then the same for grid 2.
    /// </summary>
    internal static readonly IReadOnlyDictionary<MullionSlot, BuiltInParameter> SlotParameters =
        new Dictionary<MullionSlot, BuiltInParameter>
        {
            [MullionSlot.VerticalInterior] = (BuiltInParameter)(-1007389),
            [MullionSlot.VerticalBorder1] = (BuiltInParameter)(-1007391),
            [MullionSlot.VerticalBorder2] = (BuiltInParameter)(-1007392),
            [MullionSlot.HorizontalInterior] = (BuiltInParameter)(-1007390),
            [MullionSlot.HorizontalBorder1] = (BuiltInParameter)(-1007393),
            [MullionSlot.HorizontalBorder2] = (BuiltInParameter)(-1007394),
        };

    /// <summary>
    /// Record asks for every MullionParameter member through ParameterOf, and the indexer there
    /// throws on a missing key, so each enum member needs an entry here.
    /// </summary>
    private static readonly IReadOnlyDictionary<MullionParameter, BuiltInParameter> Builtins =
        new Dictionary<MullionParameter, BuiltInParameter>
        {
            [MullionParameter.Thickness] = (BuiltInParameter)(-1007300),
            [MullionParameter.WidthSide1] = (BuiltInParameter)(-1007301),
            [MullionParameter.WidthSide2] = (BuiltInParameter)(-1007302),
            [MullionParameter.Leg1] = (BuiltInParameter)(-1007350),
            [MullionParameter.Leg2] = (BuiltInParameter)(-1007354),
            [MullionParameter.CornerThickness] = (BuiltInParameter)(-1007355),
            [MullionParameter.Radius] = (BuiltInParameter)(-1007304),
            [MullionParameter.CenterWidth] = (BuiltInParameter)(-1007351),
            [MullionParameter.Depth1] = (BuiltInParameter)(-1007359),
            [MullionParameter.Depth] = (BuiltInParameter)(-1007356),
            [MullionParameter.Offset] = (BuiltInParameter)(-1007357),
            [MullionParameter.Depth2] = (BuiltInParameter)(-1007358),
        };

    /// <summary>
    /// The type's parameter for one slot, or <c>null</c> when the family does
    /// not carry it or carries it as anything but a length.
    /// </summary>
    internal static Parameter? ParameterOf(Element type, MullionParameter which)
    {
        Parameter? parameter = type.get_Parameter(Builtins[which]);
        // Only a double-stored parameter is handed out, so callers may read AsDouble and Set a
        // double without checking storage again.
        return parameter is { StorageType: StorageType.Double } ? parameter : null;
    }

    /// <summary>A live type as a record.</summary>
    /// <remarks>
    /// <paramref name="measureCorner"/> gates the legged-corner measurement, which
    /// is never made for a profile-bound type.
    /// </remarks>
    internal static MullionTypeRecord Record(MullionType type, bool measureCorner = true)
    {
        // Every member is tried, and those the type does not carry drop out. The key set left over
        // is what Classify and the corner test read, and values are in meters from here on.
        Dictionary<MullionParameter, double> parameters = Enum.GetValues<MullionParameter>()
            .Select(which => (which, parameter: ParameterOf(type, which)))
            .Where(entry => entry.parameter is not null)
            .ToDictionary(entry => entry.which, entry => RevitLengthUnits.ToMeters(entry.parameter!.AsDouble()));

        // Resolved first because a non-null family marks the type profile-bound, both for the
        // corner gate below and for Classify.
        string? family = ProfileFamilyName(type);
        HashSet<MullionParameter> values = [.. parameters.Keys];
        // The probe runs only when asked, when no profile family binds the type, and when the
        // present sizes fit a legged corner. Otherwise Classify gets a null corner.
        MullionShape? corner = measureCorner && family is null
            && MullionTypeSpecs.IsLeggedCorner(values)
                ? RevitCornerMullionProbe.Measure(type, parameters)
                : null;

        return new MullionTypeRecord(
            type.Id.Value,
            type.Name,
            MullionTypeSpecs.Classify(values, family is not null, corner),
            parameters,
            family);
    }

    /// <summary>All mullion types, in the document's order.</summary>
    internal static MullionTypeRecord[] Records(Document doc, bool measureCorners) =>
        new FilteredElementCollector(doc).OfClass(typeof(MullionType)).Cast<MullionType>()
            .Select(type => Record(type, measureCorners)).ToArray();

    /// <summary>
    /// The slot→type map a wall type currently holds, keyed only by slots
    /// carrying a mullion type.
    /// </summary>
    /// <remarks>
    /// Reads the wall type's <see cref="SlotParameters"/>; a slot whose parameter
    /// is missing or names no mullion type is left out.
    /// </remarks>
    internal static Dictionary<MullionSlot, MullionType> Held(Document doc, WallType type) =>
        SlotParameters.Select(slot =>
        {
            Parameter? parameter = type.get_Parameter(slot.Value);
            // An id naming no element, or an element that is not a mullion type, yields null, and
            // the Where below drops that slot.
            return (slot.Key, type: parameter is null ? null : doc.GetElement(parameter.AsElementId()) as MullionType);
        })
        .Where(entry => entry.type is not null)
        .ToDictionary(entry => entry.Key, entry => entry.type!);

    /// <summary>
    /// The whole curtain-grid framing a curtain family's type establishes — the
    /// held mullion at every slot, plus the type's default panel — as the plan's
    /// input shape.
    /// </summary>
    internal static CurtainFramingLive FramingOf(Document doc, WallType type) => new(
        Held(doc, type).ToDictionary(entry => entry.Key, entry => Record(entry.Value)),
        PanelRecord(doc.GetElement(RevitCurtainGridCells.DefaultPanelTypeId(type)) as ElementType));

    /// <summary>
    /// A panel type as the core measures it; <c>null</c> for no panel, the empty
    /// system panel, or a panel without a length offset and thickness.
    /// </summary>
    /// <remarks>
    /// The material's own colour is handed across only when the material is not
    /// shaded by its render appearance; its transparency is always handed across.
    /// </remarks>
    internal static CurtainPanelTypeRecord? PanelRecord(ElementType? panel)
    {
        // The empty system panel is matched by family name, so every type of that family yields no
        // record.
        if (panel is null || panel.FamilyName == "Empty System Panel")
            return null;
        Parameter? offset = panel.get_Parameter((BuiltInParameter)(-1010302));
        if (offset is not { StorageType: StorageType.Double })
            return null;
        Parameter? thickness = panel.get_Parameter((BuiltInParameter)(-1010304));
        // Offset and thickness must both be double-stored, so a returned record always carries
        // both lengths.
        return thickness is not { StorageType: StorageType.Double }
            ? null
            : PanelRecord(panel, offset, thickness);
    }

    private static CurtainPanelTypeRecord? PanelRecord(ElementType panel, Parameter offset, Parameter thickness)
    {
        // With no material parameter the lookup uses InvalidElementId, which finds no element, so
        // material and appearance stay null.
        Material? material = panel.Document.GetElement(
            panel.get_Parameter((BuiltInParameter)(-1002107))?.AsElementId() ?? ElementId.InvalidElementId) as Material;
        MaterialAppearance? appearance = material is null
            ? null
            : new MaterialAppearance(
                !material.UseRenderAppearanceForShading
                    ? new MaterialColor(material.Color.Red, material.Color.Green, material.Color.Blue)
                    : null,
                material.Transparency);

        return new CurtainPanelTypeRecord(
            panel.Id.Value,
            panel.Name,
            RevitLengthUnits.ToMeters(offset.AsDouble()),
            RevitLengthUnits.ToMeters(thickness.AsDouble()),
            material?.Name,
            appearance);
    }

    /// <summary>Every panel type in the document, in order.</summary>
    internal static CurtainPanelTypeRecord[] PanelRecords(Document doc) =>
        [.. new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CurtainWallPanels).WhereElementIsElementType()
            .Cast<ElementType>().Select(panel => PanelRecord(panel)).OfType<CurtainPanelTypeRecord>()];

    /// <summary>
    /// Writes a spec's sizes, each read back — <c>false</c> at the first a
    /// built-in refuses, as it does on a profile-bound type.
    /// </summary>
    internal static bool WriteSizes(Element type, MullionTypeSpec spec) => spec.Values.All(value =>
    {
        Parameter? parameter = ParameterOf(type, value.Parameter);
        // The checks short-circuit in order: a missing or read-only parameter is never written,
        // and a Set that returns true is still read back and compared in meters. All stops at the
        // first false, so sizes written before it keep their new values.
        return parameter is not null && !parameter.IsReadOnly
            && parameter.Set(RevitLengthUnits.ToFeet(value.Meters))
            && SymbolParamPlan.MatchesWrittenValue(
                RevitLengthUnits.ToMeters(parameter.AsDouble()), value.Meters);
    });

    /// <summary>The profile family a profile-bound type names, or <c>null</c> for a built-up one.</summary>
    private static string? ProfileFamilyName(MullionType type)
    {
        Parameter? parameter = type.get_Parameter((BuiltInParameter)(-1007361));
        // Only an element-id parameter naming a FamilySymbol counts as a profile. Anything else
        // reads as a built-up type.
        return parameter is { StorageType: StorageType.ElementId } &&
            type.Document.GetElement(parameter.AsElementId()) is FamilySymbol profile
                ? profile.Family.Name
                : null;
    }
}
