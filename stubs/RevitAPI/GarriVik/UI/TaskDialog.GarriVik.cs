// Stand-in for Revit's API (Autodesk.Revit.UI): a task dialog built up and shown; the host stand-in prints it and
// answers with its default button (or the first of its buttons).
namespace Autodesk.Revit.UI;

public partial class TaskDialog
{
    private readonly Dictionary<TaskDialogCommandLinkId, string> _commandLinks = new();

    public TaskDialog(string title) { Title = title; }

    public string Title { get; }
    public string? MainInstruction { get; set; }
    public string? MainContent { get; set; }
    public string? ExpandedContent { get; set; }
    public string? FooterText { get; set; }
    public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.None;
    public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;
    public TaskDialogIcon MainIcon { get; set; } = TaskDialogIcon.TaskDialogIconNone;
    public bool TitleAutoPrefix { get; set; } = true;

    /// <summary>The dialogs shown so far in this session (title, instruction, answer).</summary>
    public static List<(string Title, string? MainInstruction, TaskDialogResult Result)> ShownDialogs { get; } = new();

    public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => _commandLinks[id] = mainContent;

    public TaskDialogResult Show()
    {
        var result = DefaultButton != TaskDialogResult.None ? DefaultButton : FirstButton();
        Console.Out.WriteLine($"[TaskDialog] {Title}: {MainInstruction} {MainContent} -> {result}");
        lock (ShownDialogs) ShownDialogs.Add((Title, MainInstruction, result));
        return result;
    }

    private TaskDialogResult FirstButton()
    {
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.Ok)) return TaskDialogResult.Ok;
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.Yes)) return TaskDialogResult.Yes;
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.No)) return TaskDialogResult.No;
        if (CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel)) return TaskDialogResult.Cancel;
        return TaskDialogResult.Close;
    }
}
