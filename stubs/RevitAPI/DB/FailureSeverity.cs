// Stand-in for Revit's API (Autodesk.Revit.DB): how severe a failure is.
namespace Autodesk.Revit.DB;

public enum FailureSeverity
{
}
