// Stand-in for Revit's API (Autodesk.Revit.DB): a filter of elements.
namespace Autodesk.Revit.DB;

public abstract partial class ElementFilter
{
}
