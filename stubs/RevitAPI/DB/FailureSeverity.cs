// Stand-in for Revit's API (Autodesk.Revit.DB): how severe a failure is.
namespace Autodesk.Revit.DB;

public enum FailureSeverity
{
    None = 0,
    Warning = 1,
    Error = 2,
    DocumentCorruption = 3,
}
