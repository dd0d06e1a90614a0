// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): a clip plane of the view (its normal points to what stays).
namespace Autodesk.Revit.DB.DirectContext3D;

public partial class ClipPlane
{
    public ClipPlane(XYZ origin, XYZ normal) { Origin = origin; Normal = normal; }

    public XYZ Origin { get; }
    public XYZ Normal { get; }
}
