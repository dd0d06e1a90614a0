// Stand-in for Revit's API (Autodesk.Revit.UI): the button a task dialog was closed with.
namespace Autodesk.Revit.UI;

public enum TaskDialogResult
{
    None = 0,
    Ok = 1,
    Cancel = 2,
    Retry = 4,
    Yes = 6,
    No = 7,
    Close = 8,
    CommandLink1 = 1001,
    CommandLink2 = 1002,
    CommandLink3 = 1003,
    CommandLink4 = 1004,
}
