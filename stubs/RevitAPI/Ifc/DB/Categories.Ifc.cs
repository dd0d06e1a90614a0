// Stand-in for Revit's API (Autodesk.Revit.DB.Categories): the default indexer by category name that
// Categories inherits from CategoryNameMap (null when the document has no such category).
namespace Autodesk.Revit.DB;

public partial class Categories
{
    [System.Runtime.CompilerServices.IndexerName("ByName")]
    public Category? this[string name] => get_Item(name);
}
