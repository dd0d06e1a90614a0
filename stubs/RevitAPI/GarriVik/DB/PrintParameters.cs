// Stand-in for Revit's API (Autodesk.Revit.DB): the parameters of a print setting.
namespace Autodesk.Revit.DB;

public partial class PrintParameters
{
    public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
}
