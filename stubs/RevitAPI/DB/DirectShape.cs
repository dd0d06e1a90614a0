// Stand-in for Revit's API (Autodesk.Revit.DB): an element of directly given geometry.
namespace Autodesk.Revit.DB;

public partial class DirectShape : Element
{
    protected DirectShape() { }
}
