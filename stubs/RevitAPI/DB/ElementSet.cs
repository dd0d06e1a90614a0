// Stand-in for Revit's API (Autodesk.Revit.DB): a set of elements.
namespace Autodesk.Revit.DB;

public partial class ElementSet
{
}
