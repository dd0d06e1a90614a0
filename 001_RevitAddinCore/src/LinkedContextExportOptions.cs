using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// The Revit IFC options a linked per-context export runs with: IFC GUIDs are not stored, and
/// the selected link instance is exported as a separate file at the identity transform.
/// </summary>
public static class LinkedContextExportOptions
{
    /// <summary>
    /// A zero origin followed by the three unit axes, so the link is exported where it stands.
    /// </summary>
    private const string IdentityTransform = "(0.000000000, 0.000000000, 0.000000000);(1.000000000, 0.000000000, 0.000000000);(0.000000000, 1.000000000, 0.000000000);(0.000000000, 0.000000000, 1.000000000);";

    public static IReadOnlyList<(string Key, string Value)> For(long instanceId) =>
    [
        ("StoreIFCGUID", "false"),

        ("ExportingLinks", "ExportAsSeparate"),
        ("NumberOfExportedLinkInstances", "1"),

        ("ExportLinkId", instanceId.ToString(System.Globalization.CultureInfo.InvariantCulture)),

        ("ExportLinkInstanceTransform", IdentityTransform),
    ];
}
