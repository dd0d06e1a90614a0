// Stand-in for Revit's API (Autodesk.Revit.DB): where a point projects onto a curve or face.
namespace Autodesk.Revit.DB;

public partial class IntersectionResult : IDisposable
{
    internal IntersectionResult(XYZ point, double parameter, double distance, UV? uv = null)
    {
        XYZPoint = point;
        Parameter = parameter;
        Distance = distance;
        UVPoint = uv ?? new UV(parameter, 0);
    }

    public XYZ XYZPoint { get; }
    public double Parameter { get; }
    public double Distance { get; }
    public UV UVPoint { get; }
    public void Dispose() { }
}
