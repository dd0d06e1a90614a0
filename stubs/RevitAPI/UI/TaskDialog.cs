// Stand-in for Revit's API (Autodesk.Revit.UI): a task dialog; the host stand-in prints its text to standard output.
namespace Autodesk.Revit.UI;

public partial class TaskDialog
{
    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        Console.Out.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
        return TaskDialogResult.Close;
    }
}
