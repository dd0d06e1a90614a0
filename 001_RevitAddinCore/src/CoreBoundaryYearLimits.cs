namespace RevitAddin.Core;

/// <summary>
/// The Revit year gate for core boundaries, and reading a Revit version number as a year.
/// </summary>
public static class CoreBoundaryYearLimits
{
    /// <summary>The first Revit year that accepts an empty (zero-thickness) or zero-width core,
    /// judged from Revit's API history: the 2026 release notes' wall-core enhancement is the nearest
    /// thing to published evidence.</summary>
    public const int FirstYearAcceptingEmptyOrZeroWidthCore = 2026;

    /// <summary>
    /// Whether a Revit year refuses a boundary over zero core — an empty core (both counts zero
    /// or overlapping) or one whose non-membrane layers add up to no thickness.
    /// </summary>
    public static bool RefusesStatedBoundary(
        int revitYear, IReadOnlyList<MaterialLayerSpec> layers, CoreBoundaryPlan boundary)
    {
        // From this year on, nothing is refused, whatever the layers.
        if (revitYear >= FirstYearAcceptingEmptyOrZeroWidthCore)
        {
            return false;
        }

        int exterior = boundary.ExteriorShellLayers;
        // Core layers are indices from exterior up to coreStart. For example, with 5 layers, 1
        // exterior and 2 interior, the core is indices 1 and 2. With 3 and 3 of 5, the counts
        // overlap and the range is empty.
        int coreStart = layers.Count - boundary.InteriorShellLayers;
        if (exterior >= coreStart)
        {
            // The core's layer range is empty.
            return true;
        }

        double structuralCoreWidth = 0d;
        for (int index = exterior; index < coreStart; index++)
        {
            // Membranes add no width, so a core made only of membranes reads as zero-width.
            if (!MaterialLayerFunctionMapping.IsMembrane(layers[index].Function))
            {
                structuralCoreWidth += layers[index].ThicknessMeters;
            }
        }

        // Using <= also catches a sum that negative thicknesses push below zero.
        return structuralCoreWidth <= 0d;
    }

    /// <summary>The version number as a year, or null when it is not an integer.</summary>
    public static int? TryParseYear(string? versionNumber) =>
        int.TryParse(versionNumber, out int year) ? year : null;
}
