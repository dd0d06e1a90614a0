// Stand-in for Revit's API (Autodesk.Revit.UI): a task dialog built up and shown; the host stand-in prints it and
// answers with the button queued for it (the host's `answer`), else its default button (or the first of its buttons).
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

    private static readonly Queue<TaskDialogResult> QueuedAnswers = new();

    /// <summary>The button the user clicks in the next dialog shown; dialogs with none queued answer their default.</summary>
    public static void QueueAnswer(TaskDialogResult answer)
    {
        lock (QueuedAnswers) QueuedAnswers.Enqueue(answer);
    }

    public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => _commandLinks[id] = mainContent;

    public TaskDialogResult Show()
    {
        TaskDialogResult queued;
        lock (QueuedAnswers) queued = QueuedAnswers.TryDequeue(out var answer) ? answer : TaskDialogResult.None;
        var result = queued != TaskDialogResult.None ? queued : DefaultButton != TaskDialogResult.None ? DefaultButton : FirstButton();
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
