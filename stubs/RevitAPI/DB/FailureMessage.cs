// Stand-in for Revit's API (Autodesk.Revit.DB): a failure posted to a document.
namespace Autodesk.Revit.DB;

public partial class FailureMessage
{
}
