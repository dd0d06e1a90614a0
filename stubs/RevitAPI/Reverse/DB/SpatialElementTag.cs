// Stand-in for Revit's API (Autodesk.Revit.DB): the base of the tags of spatial elements (rooms, spaces, areas).
namespace Autodesk.Revit.DB;

public partial class SpatialElementTag : Element
{
    protected SpatialElementTag() { }
}
