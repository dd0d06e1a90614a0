// Stand-in for Revit's API (Autodesk.Revit.DB): a box in a face's UV space.
namespace Autodesk.Revit.DB;

public partial class BoundingBoxUV
{
    public BoundingBoxUV() { }
    public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
    {
        Min = new UV(minU, minV);
        Max = new UV(maxU, maxV);
    }
    public UV Min { get; set; } = UV.Zero;
    public UV Max { get; set; } = UV.Zero;
}
