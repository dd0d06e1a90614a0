// Stand-in for Revit's API (Autodesk.Revit.DB): a text of the extensible storage an element holds (for the host's list).
namespace Autodesk.Revit.DB;

public partial class Element
{
    internal IEnumerable<string> DescribeStorage() => Array.Empty<string>();
}
