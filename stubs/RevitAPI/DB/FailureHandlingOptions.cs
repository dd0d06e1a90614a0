// Stand-in for Revit's API (Autodesk.Revit.DB): how a transaction handles failures.
namespace Autodesk.Revit.DB;

public partial class FailureHandlingOptions
{
}
