// Stand-in for the product UI library (UIComponents.Dialogs): the clipping manager's list and its buttons.
using System.Collections.ObjectModel;

namespace UIComponents.Dialogs;

public class ClipManagerViewModel
{
    public ObservableCollection<ClipManagerItemViewModel> Items { get; } = new();
    public ClipManagerItemViewModel? SelectedItem { get; set; }
    public string NewClipName { get; set; } = "Clipping";
    public bool IsMultiSelectionMode { get; set; }
    public bool IsAllPointsActive { get; set; }

    public event Action<ClipManagerViewModel>? SaveRequested;
    public event Action? ResetRequested;
    public event Action<ClipManagerItemViewModel>? DeleteRequested;

    public void Save() => SaveRequested?.Invoke(this);
    public void Reset() => ResetRequested?.Invoke();

    public void Delete(ClipManagerItemViewModel item)
    {
        Items.Remove(item);
        DeleteRequested?.Invoke(item);
    }
}
