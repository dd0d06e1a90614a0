/*
 * Shows the feedback form in a borderless, transparent WPF window sized to its content and centred
 * on the work area, and sends the report through the reverse session. Send asks the form to begin
 * an upload, repaints, posts it on a thread-pool task, then records success or failure on the form
 * and repaints again. Closing the window sets a closed flag, cancels any in-flight post and raises
 * Closed. Escape closes, Ctrl+Enter sends, and the drag region moves the window by mouse or arrow
 * keys.
 */
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

internal sealed class FeedbackWindow
{
    private static readonly IReadOnlyDictionary<System.Windows.Input.Key, System.Windows.Vector> MoveDirections =
        new Dictionary<System.Windows.Input.Key, System.Windows.Vector>
        {
            [System.Windows.Input.Key.Left] = new(-1, 0),
            [System.Windows.Input.Key.Right] = new(1, 0),
            [System.Windows.Input.Key.Up] = new(0, -1),
            [System.Windows.Input.Key.Down] = new(0, 1),
        };

    private readonly FeedbackForm _form;
    private readonly ReverseSession _session;
    private readonly FeedbackWindowContent _content;
    private readonly System.Windows.Window _window;
    private CancellationTokenSource? _sending;
    private bool _closed;

    public FeedbackWindow(FeedbackForm form, ReverseSession session, nint owner)
    {
        _form = form;
        _session = session;
        // The content calls back into Send and Close for its buttons.
        _content = new FeedbackWindowContent(form, Send, Close, null);
        _window = new System.Windows.Window
        {
            Title = "Lanlafen AI — send feedback",
            WindowStyle = System.Windows.WindowStyle.None,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = true,
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
            Content = _content.Element,
        };
        // A non-zero owner handle ties this window to that native window through WPF interop.
        if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(_window).Owner = owner;
        _content.DragRegion.MouseLeftButtonDown += OnDrag;
        _content.DragRegion.KeyDown += OnMoveKey;
        _window.PreviewKeyDown += OnKey;
        _window.Closed += (_, _) =>
        {
            // The flag is set before cancelling so the cancellation catch in Deliver sees it and
            // treats the cancel as a close, not a failure.
            _closed = true;
            // Closing the window cancels an in-flight send.
            _sending?.Cancel();
            Closed?.Invoke();
        };
    }

    public event Action? Closed;

    public bool IsSending => _form.Phase == FeedbackPhase.Sending;

    public void Show()
    {
        // Measured before Show because the window has not laid out yet; DesiredSize is what
        // centring needs.
        _content.Element.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        CenterOnWorkArea(_content.Element.DesiredSize);
        _window.Show();
        _content.FocusMessage();
    }

    public void Activate() => _window.Activate();

    public void Close()
    {
        // The guard keeps a second Close from reaching an already closed WPF window.
        if (!_closed) _window.Close();
    }

    private async void Send()
    {
        // async void because it is wired as a callback; Deliver catches its own exceptions so none
        // escape here.
        if (!_form.CanSend || _session is null) return;
        var upload = _form.BeginSend();
        _content.Paint();
        await Deliver(_session, upload);
        // Once closed, the content is not repainted.
        if (!_closed) _content.Paint();
    }

    private async Task Deliver(ReverseSession session, FeedbackUpload upload)
    {
        using var sending = new CancellationTokenSource();
        // Published so the Closed handler can cancel it; cleared in finally before the using
        // disposes the source.
        _sending = sending;
        try
        {
            // The post runs on the thread pool, while the awaits resume on the captured context,
            // so _form is updated from the thread that began the send.
            var result = await Task.Run(() => session.Client.PostFeedbackAsync(
                session.SessionId, session.SessionToken, upload, null, sending.Token), sending.Token);
            _form.Complete(result);
            Serilog.Log.Write(FeedbackForm.IsProblem(result) ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Information,
                "[feedback] {Outcome}", FeedbackForm.OutcomeLog(result));
        }
        catch (OperationCanceledException) when (_closed)
        {
            // The window closed mid-flight: the form stays Sending, no outcome.
            Serilog.Log.Information("[feedback] the window closed while its report was sending; the send was canceled");
        }
        catch (Exception ex)
        {
            // A send error is this button's outcome; the form stays intact.
            Serilog.Log.Warning(ex, "[feedback] the report could not be sent");
            _form.Fail(ex);
        }
        finally
        {
            _sending = null;
        }
    }

    private void OnKey(object sender, System.Windows.Input.KeyEventArgs args)
    {
        if (args.Key == System.Windows.Input.Key.Escape)
        {
            args.Handled = true;
            Close();
        }
        else if (args.Key == System.Windows.Input.Key.Enter && IsControlDown())
        {
            args.Handled = true;
            Send();
        }
    }

    private void OnDrag(object sender, System.Windows.Input.MouseButtonEventArgs args)
    {
        if (args.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        args.Handled = true;
        _window.DragMove();
    }

    private void CenterOnWorkArea(System.Windows.Size size)
    {
        var work = System.Windows.SystemParameters.WorkArea;
        _window.Left = work.Left + (work.Width - size.Width) / 2;
        // Only Top is clamped: a window 1200 tall on a 1000-tall work area gets Top equal to
        // work.Top rather than 100 above it.
        _window.Top = work.Top + System.Math.Max(0, (work.Height - size.Height) / 2);
    }

    // Arrows nudge the window 8 px, 32 with Shift; Home re-centres it.
    private void OnMoveKey(object sender, System.Windows.Input.KeyEventArgs args)
    {
        // Arrow keys move the window only while the drag region itself has keyboard focus.
        if (!ReferenceEquals(System.Windows.Input.Keyboard.FocusedElement, _content.DragRegion)) return;
        var step = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) ? 32.0 : 8.0;
        if (args.Key == System.Windows.Input.Key.Home)
        {
            CenterOnWorkArea(new System.Windows.Size(_window.ActualWidth, _window.ActualHeight));
            args.Handled = true;
            return;
        }
        // Keys without a direction are left unhandled.
        if (!MoveDirections.TryGetValue(args.Key, out var direction)) return;
        _window.Left += direction.X * step;
        _window.Top += direction.Y * step;
        args.Handled = true;
    }


    private bool IsControlDown() =>
        System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control);

}
