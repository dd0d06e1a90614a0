/*
 * Fixes the property set choices for IFC export as constants and turns four of them into the
 * exporter's option map. Each value is written as a lowercase "true" or "false" string under the
 * exporter's option name.
 */
namespace RevitAddin.Core;

public static class IfcExportPropertySets
{
    public const bool RevitElementParameters = true;
    public const bool IfcCommonPropertySets = true;
    public const bool RevitMaterialParameters = false;
    public const bool RevitSchedules = false;
    public const bool IfcBaseQuantities = false;

    private static string OptionValue(bool value) => value ? "true" : "false";

    /// <summary>The IFC exporter's property set options for this preset.</summary>
    public static IReadOnlyDictionary<string, string> ExportOptions { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ExportInternalRevitPropertySets"] = OptionValue(RevitElementParameters),
            ["ExportIFCCommonPropertySets"] = OptionValue(IfcCommonPropertySets),
            ["ExportMaterialPsets"] = OptionValue(RevitMaterialParameters),
            ["ExportSchedulesAsPsets"] = OptionValue(RevitSchedules),
        };
}
