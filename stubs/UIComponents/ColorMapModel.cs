// Stand-in for the product UI library (UIComponents): a distance colour map (ranges in its Units).
using Newtonsoft.Json;

namespace UIComponents;

public class ColorMapModel
{
    public string Name { get; set; } = "Default";
    public CLI.ColorMap ColorMap { get; set; } = CLI.ColorMap.turbo;
    public double MinValue { get; set; } = -0.1;
    public double MaxValue { get; set; } = 0.1;
    public double PassMinValue { get; set; }
    public double PassMaxValue { get; set; }
    public double WarnMinValue { get; set; }
    public double WarnMaxValue { get; set; }
    public ColorMapUnits Units { get; set; } = ColorMapUnits.Revit;
    public ColorMapCategory Category { get; set; } = ColorMapCategory.Clearance;
    public bool IsSymmetric { get; set; }
    public float IntensityBlendFactor { get; set; } = 1f;
    public bool UseOriginalColors { get; set; }

    /// <summary>A copy with every range converted to the target unit.</summary>
    public ColorMapModel ConvertUnits(ColorMapUnits target)
    {
        var copy = (ColorMapModel)MemberwiseClone();
        double f = Units.InMeters() / target.InMeters();
        copy.MinValue = MinValue * f;
        copy.MaxValue = MaxValue * f;
        copy.PassMinValue = PassMinValue * f;
        copy.PassMaxValue = PassMaxValue * f;
        copy.WarnMinValue = WarnMinValue * f;
        copy.WarnMaxValue = WarnMaxValue * f;
        copy.Units = target;
        return copy;
    }
}
