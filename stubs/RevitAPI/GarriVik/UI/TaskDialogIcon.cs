// Stand-in for Revit's API (Autodesk.Revit.UI): the icon of a task dialog.
namespace Autodesk.Revit.UI;

public enum TaskDialogIcon
{
    TaskDialogIconNone,
    TaskDialogIconWarning,
    TaskDialogIconError,
    TaskDialogIconInformation,
    TaskDialogIconShield,
}
