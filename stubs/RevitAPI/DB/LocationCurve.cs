// Stand-in for Revit's API (Autodesk.Revit.DB): a location along a curve.
namespace Autodesk.Revit.DB;

public partial class LocationCurve : Location
{
}
