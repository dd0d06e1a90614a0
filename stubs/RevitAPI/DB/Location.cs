// Stand-in for Revit's API (Autodesk.Revit.DB): the location of an element.
namespace Autodesk.Revit.DB;

public partial class Location
{
}
