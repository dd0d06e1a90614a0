// Stand-in for Revit's API (Autodesk.Revit.UI): the standard buttons of a task dialog.
namespace Autodesk.Revit.UI;

[Flags]
public enum TaskDialogCommonButtons
{
    None = 0,
    Ok = 1,
    Yes = 2,
    No = 4,
    Cancel = 8,
    Retry = 16,
    Close = 32,
}
