// Stand-in for Revit's API (Autodesk.Revit.DB): the raster quality of printing.
namespace Autodesk.Revit.DB;

public enum RasterQualityType
{
    Low,
    Medium,
    High,
    Presentation,
}
