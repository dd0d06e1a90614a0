namespace RevitAddin.Core;

/// <summary>
/// The host-side bookkeeping behind a presenter's event subscription, for a consumer
/// that must deliver each listener through a per-subscription wrapper.
/// </summary>
/// <remarks>
/// Revit matches a handler verbatim in a later unsubscribe, so one listener that
/// wants events on its own thread needs a distinct delegate per subscription. Unsubscribe
/// sites (c#'s <c>event -=</c>, the CLR's <c>remove</c> accessor) carry only the listener,
/// not the wrapper, so each added wrapper is recorded against its listener and a removal
/// takes the listener's most recently added wrapper. The book lives here, against
/// <see cref="System.Delegate"/>, so the pairing and the removal order are exercised
/// without Revit; a consumer supplies only the wrap.
/// </remarks>
public sealed class WrappedSubscriptions<THandler> where THandler : Delegate
{
    /// <summary>
    /// Pair each live listener with the wrappers subscribed for it, in add order. The
    /// book owns its delegates, so removing a listener's last wrapper drops the entry
    /// rather than lingering an empty pairing.
    /// </summary>
    private readonly Dictionary<THandler, List<THandler>> _wrappers = new();

    /// <summary>
    /// Wrap <paramref name="listener"/> for one more subscription and record the pair.
    /// </summary>
    /// <param name="listener">The listener being subscribed.</param>
    /// <param name="wrap">
    /// Constructs the consumer's wrapping delegate around the listener. Whether this
    /// subscription arrives on a message window is the consumer's per-call fact, not the
    /// book's, which cannot know Revit's dispatch context.
    /// </param>
    /// <returns>The wrapper to subscribe, which <see cref="Remove"/> recovers from it.</returns>
    public THandler Add(THandler listener, Func<THandler, THandler> wrap)
    {
        ArgumentNullException.ThrowIfNull(listener);
        ArgumentNullException.ThrowIfNull(wrap);
        // wrap runs before anything is recorded, so if it throws, the book is unchanged.
        var wrapper = wrap(listener);
        // Keys use delegate equality, so two separately created delegates for the same target and
        // method share one entry.
        if (!_wrappers.TryGetValue(listener, out var pending))
            _wrappers[listener] = pending = [];
        // Subscribing a listener twice records two wrappers, and each needs its own Remove.
        pending.Add(wrapper);
        return wrapper;
    }

    /// <summary>
    /// Take the wrapper most recently subscribed for <paramref name="listener"/>, which
    /// Revit passes back to find the subscription it holds, and drop it from the book.
    /// </summary>
    /// <returns>
    /// The wrapper to unsubscribe, or <see langword="default"/> when <paramref name="listener"/>
    /// never went through <see cref="Add"/>: a removal the host did not back removes nothing.
    /// </returns>
    public THandler? Remove(THandler listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        // An unknown listener returns default rather than throwing, and the book is untouched.
        if (!_wrappers.TryGetValue(listener, out var pending))
            return default;
        // Removal is last-in, first-out. After Add(a), Add(a) and Remove(a), the first wrapper is
        // still recorded.
        var wrapper = pending[^1];
        pending.RemoveAt(pending.Count - 1);
        // The empty list is dropped so the book holds no reference to a fully removed listener.
        if (pending.Count == 0)
            _wrappers.Remove(listener);
        return wrapper;
    }
}
