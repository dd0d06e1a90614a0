// Stand-in for Revit's API (Autodesk.Revit.DB): a failure as a preprocessor sees it.
namespace Autodesk.Revit.DB;

public partial class FailureMessageAccessor
{
}
