// Stand-in for Revit's API (Autodesk.Revit.DB): a query over a document's elements.
namespace Autodesk.Revit.DB;

public partial class FilteredElementCollector
{
}
