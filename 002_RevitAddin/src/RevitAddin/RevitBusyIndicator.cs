using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Live "work happening" visibility: an addin is building, and the user — who can keep working
/// in Revit at the same time — needs to see it. All surfaces render from one state on a 250 ms tick:
///
/// 1. The command button flips between its published text and busy text, and shows its working state.
/// 2. The pane's title text.
/// 3. The Revit status bar, written through its native "msctls_statusbar32" child (WM_SETTEXT).
/// 4. Pause and Stop, relabelled and enabled from the run state.
///
/// Busy is the busy latch OR an update in progress.
/// </summary>
public sealed class RevitBusyIndicator : IDisposable
{
    private readonly BusyLatch _busy;
    private readonly OperationProgressWindow? _operationWindow;
    private readonly Func<int> _pendingCount;
    private readonly IRibbonHost _ribbon;
    private readonly Func<AddinRunState> _runState;
    private readonly Func<SyncHalt> _halt;
    private readonly Func<bool> _updateInProgress;
    private readonly Func<bool> _needsAttention;
    private readonly ILogger _log;
    private readonly DispatcherTimer _tick;
    private readonly BusyIndicatorState _state;
    private OperationControlView? _appliedControls;

    private const uint WM_SETTEXT = 0x000C;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindWindowEx(nint parent, nint childAfter, string className, string? windowName);

    // Bounded (200 ms) so a hung status bar can never block the UI thread.
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, StringBuilder lParam, uint flags, uint timeoutMs, out nint result);
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    /// <summary>
    /// Optional callbacks default to no halt, no update in progress and no attention needed, so
    /// only the busy latch drives the display.
    /// </summary>
    public RevitBusyIndicator(
        BusyLatch busy,
        Func<int> pendingCount,
        IRibbonHost ribbon,
        Func<AddinRunState> runState,
        string paneRegisteredTitle,
        ILogger log,
        Dispatcher dispatcher,
        OperationProgressWindow? operationWindow = null,
        Func<SyncHalt>? halt = null,
        Func<bool>? updateInProgress = null,
        Func<bool>? needsAttention = null)
    {
        ArgumentNullException.ThrowIfNull(busy);
        halt ??= () => SyncHalt.None;
        _halt = halt;
        updateInProgress ??= () => false;
        _updateInProgress = updateInProgress;
        needsAttention ??= () => false;
        _needsAttention = needsAttention;
        ArgumentNullException.ThrowIfNull(pendingCount);
        ArgumentNullException.ThrowIfNull(ribbon);
        ArgumentNullException.ThrowIfNull(runState);
        ArgumentNullException.ThrowIfNull(log);
        _busy = busy;
        _operationWindow = operationWindow;
        _pendingCount = pendingCount;
        _ribbon = ribbon;
        _runState = runState;
        _log = log;
        _state = new BusyIndicatorState("FennoRa", paneRegisteredTitle);
        _appliedPaneTitle = paneRegisteredTitle;
        // Background priority on the given dispatcher lets input and layout run ahead of the
        // repaint; each tick recomputes busy from the latch and the update flag.
        _tick = new DispatcherTimer(
            TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => Render(_busy.IsBusy || _updateInProgress()),
            dispatcher);
    }

    /// <summary>Paint the resting label once, right after wiring (Revit starts plugins at its own Idle).</summary>
    public void Start()
    {
        // Rendering once before starting the timer shows correct labels without waiting 250 ms for
        // the first tick.
        Render(_busy.IsBusy || _updateInProgress());
        _tick.Start();
    }

    /// <summary>Stop the tick and put the rendered surfaces back to their resting values.</summary>
    public void Dispose()
    {
        // The tick stops first so it cannot repaint a busy state over the resting values rendered
        // next.
        _tick.Stop();
        Render(false);
        RestorePaneTitle();
    }

    private void Render(bool busy)
    {
        // Render runs from a timer, so failures are logged, not thrown; a failure in one surface
        // skips the surfaces after it until the next tick.
        try
        {
            var view = _state.Update(busy, _pendingCount());
            ApplyButton(view);
            ApplyOperationControls(view.Busy);
            ApplyStatusText(view);
            ApplyPaneTitle(view);
            _operationWindow?.Refresh();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "[busy] indicator render failed");
        }
    }

    private void ApplyButton(BusyIndicatorView view)
    {
        // Button text is rewritten only on change; the working state is pushed every tick.
        if (view.ButtonTextChanged)
            _ribbon.Update(RibbonButton.Cowork, view.ButtonText, "Cowork with FennoRa — open the AI panel.", true, true);
        _ribbon.ShowWorking(RibbonButton.Cowork, view.Busy);
    }

    /// <summary>
    /// Operation controls are same-session actions, not a persisted UI preference.
    /// </summary>
    private void ApplyOperationControls(bool busy)
    {
        var view = OperationControlAvailability.For(_runState(), busy, _halt(), _needsAttention());
        // Null until the first render, so the first call always relabels; later calls skip the
        // ribbon while availability is unchanged.
        if (_appliedControls == view) return;
        _appliedControls = view;
        Relabel(RibbonButton.Pause, view.Pause, view.PauseEnabled);
        Relabel(RibbonButton.Terminate, view.Stop, view.StopEnabled);
    }

    private void Relabel(RibbonButton button, OperationControlAction action, bool enabled)
        => _ribbon.Update(
            button,
            OperationControlPrompts.Label(action),
            OperationControlPrompts.Tooltip(action),
            enabled,
            true);

    private static void ApplyStatusText(BusyIndicatorView view)
    {
        if (view.StatusTextChanged)
            SetStatusBarText(view.StatusText);
    }

    private string _appliedPaneTitle;

    private void ApplyPaneTitle(BusyIndicatorView view)
    {
        var desired = view.PaneTitle;
        if (desired == _appliedPaneTitle) return;
        SetPaneTitle(desired);
    }

    private void RestorePaneTitle()
    {
        // Settle the rendered caption back to the resting value, so a busy caption in flight at
        // dispose is not left behind.
        if (_appliedPaneTitle != _state.RestingPaneTitle)
            SetPaneTitle(_state.RestingPaneTitle);
    }

    private void SetPaneTitle(string title)
    {
        // The applied title advances only when the write lands; otherwise the next tick still sees
        // a difference and retries.
        if (RevitPaneTitle.Apply(_appliedPaneTitle, title, _log))
            _appliedPaneTitle = title;
        else
            _log.Debug("[busy] pane title left at {Title} (no pane window carrying it)", _appliedPaneTitle);
    }

    private static void SetStatusBarText(string text)
    {
        var mainHwnd = App.RevitMainWindowHandle;
        if (mainHwnd == nint.Zero) return;   // no native main-window handle cached yet
        var statusBar = FindWindowEx(mainHwnd, nint.Zero, "msctls_statusbar32", null);
        if (statusBar == nint.Zero) return;   // no status-bar child to write into
        var message = new StringBuilder(text);
        // ABORTIFHUNG with a 200 ms timeout; the result is ignored, so a failed write leaves the
        // old status text.
        SendMessageTimeout(statusBar, WM_SETTEXT, nint.Zero, message, SMTO_ABORTIFHUNG, 200, out _);
    }
}
