// Stand-in for Revit's API (Autodesk.Revit.DB): a location at a point.
namespace Autodesk.Revit.DB;

public partial class LocationPoint : Location
{
}
