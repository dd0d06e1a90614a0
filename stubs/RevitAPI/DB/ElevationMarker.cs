// Stand-in for Revit's API (Autodesk.Revit.DB): an elevation marker.
namespace Autodesk.Revit.DB;

public partial class ElevationMarker : Element
{
    protected ElevationMarker() { }
}
