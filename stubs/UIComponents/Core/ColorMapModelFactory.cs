// Stand-in for the product UI library (UIComponents.Core): the preset colour maps.
namespace UIComponents.Core;

public static class ColorMapModelFactory
{
    /// <summary>Level of accuracy bands (LOA 30: 15 mm pass, LOA 20: 50 mm warn) up to 150 mm.</summary>
    public static ColorMapModel CreateLevelOfAccuracy(ColorMapUnits units, ColorMapCategory category)
    {
        double f = ColorMapUnits.Millimeters.InMeters() / units.InMeters();
        return new ColorMapModel
        {
            Name = units.IsMetric() ? "Level of Accuracy (mm)" : "Level of Accuracy (in)",
            ColorMap = CLI.ColorMap.intensity,
            MinValue = -150 * f,
            WarnMinValue = -50 * f,
            PassMinValue = -15 * f,
            PassMaxValue = 15 * f,
            WarnMaxValue = 50 * f,
            MaxValue = 150 * f,
            Units = units,
            Category = category,
            IsSymmetric = false,
            IntensityBlendFactor = 0.5f,
        };
    }

    /// <summary>Points closer than the clearance to the model show as clashes.</summary>
    public static ColorMapModel CreateClashDetection(double clearance, ColorMapUnits units) => new()
    {
        Name = $"Clash Detection (0-{clearance} {Abbrev(units)})",
        ColorMap = CLI.ColorMap.turbo,
        MinValue = 0,
        MaxValue = clearance,
        Units = units,
        Category = ColorMapCategory.Clash,
        IsSymmetric = true,
    };

    /// <summary>Points farther than the distance from the model show as not yet modelled.</summary>
    public static ColorMapModel CreateCompletenessAnalysis(double distance, ColorMapUnits units) => new()
    {
        Name = $"Completeness Analysis (0-{distance} {Abbrev(units)})",
        ColorMap = CLI.ColorMap.sinebow,
        MinValue = 0,
        MaxValue = distance,
        Units = units,
        Category = ColorMapCategory.Completeness,
        IsSymmetric = true,
        UseOriginalColors = false,
    };

    private static string Abbrev(ColorMapUnits units) => units switch
    {
        ColorMapUnits.Millimeters => "mm",
        ColorMapUnits.Centimeters => "cm",
        ColorMapUnits.Meters => "m",
        ColorMapUnits.Inches => "in",
        _ => "ft",
    };
}
