namespace RevitAddin.Core;

/// <summary>Latest-navigation outcome for the Host Connection WebView.</summary>
public sealed class WidgetPageLoad
{
    private ulong? _latestNavigationId;

    public bool IsOpen { get; private set; }

    /// <summary>Close before Revit performs a host-initiated Navigate call.</summary>
    public void HostNavigationRequested()
    {
        IsOpen = false;
        // With no id, every completion is ignored until the next NavigationStarting.
        _latestNavigationId = null;
    }

    public void NavigationStarting(ulong navigationId)
    {
        IsOpen = false;
        _latestNavigationId = navigationId;
    }

    /// <summary>Returns true only for a current, uncanceled failure.</summary>
    public bool NavigationCompleted(
        ulong navigationId, bool isSuccess, bool canceled, bool onTrustedPage)
    {
        // Completions of superseded navigations, or ones arriving while no id is held, change
        // nothing.
        if (navigationId != _latestNavigationId)
            return false;
        // The page opens only on a successful load of a trusted page. The return flags only real
        // failures, not cancellations.
        IsOpen = isSuccess && onTrustedPage;
        return !isSuccess && !canceled;
    }
}
