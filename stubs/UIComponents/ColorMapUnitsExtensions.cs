// Stand-in for the product UI library (UIComponents): unit helpers of the colour maps.
namespace UIComponents;

public static class ColorMapUnitsExtensions
{
    public static bool IsMetric(this ColorMapUnits units) =>
        units is ColorMapUnits.Millimeters or ColorMapUnits.Centimeters or ColorMapUnits.Meters;

    /// <summary>How many metres one unit is.</summary>
    public static double InMeters(this ColorMapUnits units) => units switch
    {
        ColorMapUnits.Millimeters => 0.001,
        ColorMapUnits.Centimeters => 0.01,
        ColorMapUnits.Meters => 1.0,
        ColorMapUnits.Inches => 0.0254,
        _ => 0.3048,
    };

    public static string GetAbbreviation(this ColorMapUnits units) => units switch
    {
        ColorMapUnits.Millimeters => "mm",
        ColorMapUnits.Centimeters => "cm",
        ColorMapUnits.Meters => "m",
        ColorMapUnits.Inches => "in",
        _ => "ft",
    };

    /// <summary>A length in metres expressed in the unit.</summary>
    public static double FromMeters(this float meters, ColorMapUnits units) => meters / units.InMeters();
}
