using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using RevitAddin.Update;
using Serilog;

namespace RevitAddin.Loader;

/// <summary>
/// The loader's dockable pane: the update notice bar above the working surface of whatever
/// payload is running. A payload adds its controls by handing a WPF element to
/// <see cref="SetContent"/>.
/// </summary>
public sealed class LoaderPane : IDockablePaneProvider, IPaneHost
{
    /// <summary>
    /// Revit identifies the pane by this id, so changing it registers a different pane.
    /// </summary>
    private static readonly DockablePaneId PaneId = new(new Guid("8f3a9d2e-6b14-4c77-9a2e-3d51c0a7b9e2"));

    private readonly NoticeBar _noticeBar;
    private readonly Grid _frame = new();
    private readonly ContentControl _content = new();

    /// <summary>The product title; also the registered title when no build label is known.</summary>
    public const string Title = "Lanlafen AI";

    /// <summary>
    /// The title the pane registers with Revit.
    /// </summary>
    public string RegisteredTitle { get; }

    public LoaderPane(Action reloadNow, Action later, Serilog.ILogger log, string registeredTitle = Title)
    {
        RegisteredTitle = registeredTitle;
        _noticeBar = new NoticeBar(reloadNow, later, log);
        // Row 0 sizes to the notice bar, and row 1 takes the remaining height for payload content.
        _frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_noticeBar, 0);
        Grid.SetRow(_content, 1);
        _frame.Children.Add(_noticeBar);
        _frame.Children.Add(_content);
    }

    public DockablePaneId Id => PaneId;

    /// <summary>
    /// Replacing the content leaves the notice bar in place.
    /// </summary>
    public void SetContent(FrameworkElement content) => _content.Content = content;

    /// <summary>
    /// Shows a notice on the notice bar; rendering it is the host's UI-thread work.
    /// </summary>
    public void ShowNotice(UpdateNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);

        // Outcomes arrive from the runtime's background tasks; WPF wants the dispatcher.
        OnUiThread(() => _noticeBar.Show(notice));
    }

    public void OnUiThread(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // On the UI thread the action runs at once. Otherwise it is queued and may run after this
        // method returns.
        if (_frame.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // This queues at Normal priority, which OnLaterPass relies on to run after it.
            _frame.Dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// Schedules work after every message already queued by <see cref="OnUiThread"/>. This gives the
    /// payload's final PresentationSource close, dispatcher shutdown, and collectible unload enough
    /// of a pump turn to return their results to the host.
    /// </summary>
    public void OnLaterPass(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Background priority runs after the messages already queued at normal priority,
        // without entering a Revit external event.
        _frame.Dispatcher.BeginInvoke(DispatcherPriority.Background, action);
    }

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Revit hosts only the frame. Payload swaps change what sits inside it, not the registered
        // element.
        data.FrameworkElement = _frame;
        // The pane docks on the right the first time it is shown.
        data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
    }
}
