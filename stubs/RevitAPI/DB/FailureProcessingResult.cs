// Stand-in for Revit's API (Autodesk.Revit.DB): what a failure preprocessor decides.
namespace Autodesk.Revit.DB;

public enum FailureProcessingResult
{
    Continue = 0,
    ProceedWithCommit = 1,
    WaitForUserInput = 2,
    ProceedWithRollBack = 3,
}
