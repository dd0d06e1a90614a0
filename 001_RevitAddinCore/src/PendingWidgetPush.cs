namespace RevitAddin.Core;

/// <summary>
/// Holds a widget snapshot until both conditions hold: a refresh was requested and
/// the widget has declared it is listening.
///
/// Neither alone is sufficient. A push delivered before the widget declares
/// readiness would go to a listener that is not there, and a widget that is
/// listening needs no push until a refresh is requested.
/// </summary>
public sealed class PendingWidgetPush
{
    private bool _pending;
    private bool _listening;

    /// <summary>A refresh was requested. Returns true when it may be delivered now.</summary>
    public bool Request()
    {
        _pending = true;
        // A request made while nothing is listening stays pending until WidgetListening.
        return TryTake();
    }

    /// <summary>The widget declared its listener registered. Returns true when a pending push may be delivered now.</summary>
    public bool WidgetListening()
    {
        _listening = true;
        return TryTake();
    }

    /// <summary>The widget has been destroyed; nothing pending may be delivered to it.</summary>
    public void WidgetNotListening() => _listening = false;

    private bool TryTake()
    {
        if (!_pending || !_listening)
        {
            return false;
        }
        // Cleared on delivery, so repeated requests before a take produce one push.
        _pending = false;
        return true;
    }
}
