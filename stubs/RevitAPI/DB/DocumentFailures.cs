// Stand-in for Revit's API (Autodesk.Revit.DB): the document's failure handling at commit.
namespace Autodesk.Revit.DB;

public partial class Document
{
    private partial bool ProcessFailures(Transaction transaction) => true;
}
