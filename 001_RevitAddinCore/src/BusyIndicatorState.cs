namespace RevitAddin.Core;

/// <summary>
/// WHAT THE BUSY CHANGE JUST DID to the user-visible text, as ONE atomic value. Each text rides with
/// its own flag, so a consumer writes each control only when ITS value changed.
/// </summary>
/// <param name="Busy">Whether a streaming turn is in flight.</param>
/// <param name="ButtonTextChanged">Whether the busy state differs from the last snapshot.</param>
/// <param name="ButtonText">The button face — the busy label while busy, the idle label otherwise.</param>
/// <param name="StatusTextChanged">Whether <paramref name="StatusText"/> differs from the last snapshot.</param>
/// <param name="StatusText">The status line — empty while idle, the attributed busy phrase while busy.</param>
/// <param name="PaneTitleChanged">Whether <paramref name="PaneTitle"/> differs from the last snapshot.</param>
/// <param name="PaneTitle">The pane title — <see cref="BusyIndicatorState.RestingPaneTitle"/>
/// while idle, the busy title while busy.</param>
public readonly record struct BusyIndicatorView(
    bool Busy,
    bool ButtonTextChanged,
    string ButtonText,
    bool StatusTextChanged,
    string StatusText,
    bool PaneTitleChanged,
    string PaneTitle);

/// <summary>
/// The visible busy indicator's NON-UI state machine — the button caption, the status line and the pane
/// title as one small value that moves ONLY at its boundaries, so a tick that sees the same busy state
/// reports no change.
/// </summary>
public sealed class BusyIndicatorState
{
    /// <summary>The idle button face.</summary>
    public const string IdleButtonText = "Open\nLanlafen AI";

    /// <summary>The busy button face.</summary>
    public const string BusyButtonText = "Lanlafen AI\nWorking";

    /// <summary>The prefix of the busy pane title's phrase.</summary>
    public const string PaneTitleBusyPrefix = "working: ";

    private readonly string _productName;

    private bool _lastBusy;
    private string _lastPaneTitle;
    private int _drainTotal;

    /// <summary>
    /// Starting empty matches the idle status, so a first idle tick reports no status change.
    /// </summary>
    private string _lastStatusText = string.Empty;

    /// <param name="productName">The product name the busy pane title is composed with.</param>
    /// <param name="registeredPaneTitle">The resting pane title; the product name alone when null.</param>
    public BusyIndicatorState(string productName = "Lanlafen AI", string? registeredPaneTitle = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(productName);
        _productName = productName;
        RestingPaneTitle = registeredPaneTitle ?? productName;
        // Starting at the resting title means a first idle tick reports no pane-title change;
        // likewise _lastBusy starts false.
        _lastPaneTitle = RestingPaneTitle;
    }

    /// <summary>The pane title while idle.</summary>
    public string RestingPaneTitle { get; }

    /// <param name="busy">Whether a streaming turn is in flight.</param>
    /// <param name="remaining">The pending-work count — the busy phrase's source, ticking down
    /// across a drain.</param>
    /// <returns>The tick's one view, with each text's change flag.</returns>
    public BusyIndicatorView Update(bool busy, int remaining)
    {
        // The drain baseline resets while idle and snaps to the first count of a busy turn.
        if (!busy)
        {
            // Resetting here lets the next busy turn take its first count as a fresh baseline.
            _drainTotal = 0;
        }
        else if (_drainTotal == 0)
        {
            // A first busy count of zero leaves the baseline at zero, and the phrase stays
            // "getting started" until work arrives.
            _drainTotal = remaining;
        }

        // The button text depends only on busy, so its change flag is just the busy flip.
        var busyChanged = busy != _lastBusy;
        _lastBusy = busy;

        var buttonText = busy ? BusyButtonText : IdleButtonText;

        // Texts read the baseline before it is raised: baseline 5, remaining 8 gives "more work
        // just came in"; the next tick at 8 reads "getting started".
        var statusText = StatusFor(busy, remaining);
        var statusTextChanged = statusText != _lastStatusText;
        _lastStatusText = statusText;

        var paneTitle = PaneTitleFor(busy, remaining);
        var paneTitleChanged = paneTitle != _lastPaneTitle;
        _lastPaneTitle = paneTitle;

        // Raise the baseline after the texts are computed, so more work arriving mid-drain
        // reads as such on this tick and as a fresh drain afterwards.
        if (remaining > _drainTotal)
        {
            // The baseline only rises during a busy turn; only an idle tick lowers it.
            _drainTotal = remaining;
        }

        return new BusyIndicatorView(
            busy,
            busyChanged,
            buttonText,
            statusTextChanged,
            statusText,
            paneTitleChanged,
            paneTitle);
    }

    private string StatusFor(bool busy, int remaining)
    {
        if (!busy)
        {
            return string.Empty;
        }

        return BusyHeadline.WithPhrase(
            BusyHeadline.Attributed(AddinRunState.Running),
            BusyPhrase.For(remaining, _drainTotal));
    }

    private string PaneTitleFor(bool busy, int remaining)
    {
        if (!busy)
        {
            return RestingPaneTitle;
        }

        return AddinPaneTitle.Compose(_productName, PaneTitleBusyPrefix + BusyPhrase.For(remaining, _drainTotal));
    }
}
