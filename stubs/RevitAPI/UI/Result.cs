// Stand-in for Revit's API (Autodesk.Revit.UI): what an external application or command answers.
namespace Autodesk.Revit.UI;

public enum Result
{
    Failed = -1,
    Succeeded = 0,
    Cancelled = 1,
}
