// Stand-in for ricaun.Revit.UI.StatusBar: a progress bar in Revit's status bar that runs an action per item and can
// be cancelled. The host stand-in has no status bar; the bar keeps its state and runs every item.
namespace ricaun.Revit.UI.StatusBar;

public class RevitProgressBar : IDisposable
{
    private bool _cancelling;

    public RevitProgressBar(bool initialize = false) { }

    public int InitializeMilliseconds { get; set; }
    public string CurrentOperation { get; private set; } = "";
    public bool HasCancelButton { get; private set; }
    public double Progress { get; private set; }

    public void SetCurrentOperation(string operation) => CurrentOperation = operation;
    public void SetHasCancelButton(bool hasCancelButton) => HasCancelButton = hasCancelButton;

    /// <summary>Runs the action for each item, stopping early when cancelled.</summary>
    public void Run<T>(IEnumerable<T> items, Action<T> action)
    {
        var list = items.ToList();
        for (int i = 0; i < list.Count && !_cancelling; i++)
        {
            action(list[i]);
            Progress = (i + 1) / (double)list.Count;
        }
    }

    public void Cancel() => _cancelling = true;
    public bool IsCancelling() => _cancelling;
    public void Dispose() { }
}
