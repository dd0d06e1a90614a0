namespace RevitAddin.Core;

/// <summary>
/// The bounded log ring the feedback submission reads. Newest wins the
/// whole bound: whenever either the entry count or the summed size would
/// exceed its limit, the OLDEST entries are discarded until both hold.
/// Thread-safe: writes land from several threads while the submission reads
/// a snapshot.
/// </summary>
public sealed class FeedbackLogRing
{
    private readonly int _maxEntries;
    private readonly int _maxChars;

    /// <summary>
    /// Oldest-first, each kept with its size so evictions never re-measure.
    /// </summary>
    private readonly System.Collections.Generic.Queue<(FeedbackLogEvent Entry, int Size)> _entries = new();

    private readonly object _gate = new();

    /// <summary>Summed <see cref="FeedbackLogEvent.Size"/> of the held entries.</summary>
    private int _chars;

    /// <summary>
    /// A ring holding at most <paramref name="maxEntries"/> entries and
    /// <paramref name="maxChars"/> summed size-upper-bound characters (a
    /// SINGLE entry larger than the char bound is never kept).
    /// </summary>
    public FeedbackLogRing(int maxEntries = 200, int maxChars = 65536)
    {
        // A zero bound would evict every entry on arrival, so both bounds must be at least 1.
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxChars);

        _maxEntries = maxEntries;
        _maxChars = maxChars;
    }

    /// <summary>
    /// Keeps the entry, discarding the oldest ones until both bounds hold
    /// (the new entry itself included, when it alone overflows).
    /// </summary>
    public void Add(FeedbackLogEvent entry)
    {
        System.ArgumentNullException.ThrowIfNull(entry);

        // Size is measured once, outside the lock. Eviction subtracts the stored value, so _chars
        // stays exactly the sum of the held entries.
        var size = entry.Size;
        lock (_gate)
        {
            _entries.Enqueue((entry, size));
            _chars += size;
            // The entry is enqueued before evicting, so an entry larger than maxChars evicts
            // everything, itself last. The loop always ends, at worst with an empty queue and
            // _chars at 0.
            while (_entries.Count > _maxEntries || _chars > _maxChars)
            {
                _chars -= _entries.Dequeue().Size;
            }
        }
    }

    /// <summary>The held entries, oldest first (a copy taken under the gate).</summary>
    public System.Collections.Generic.IReadOnlyList<FeedbackLogEvent> Snapshot()
    {
        lock (_gate)
        {
            var snapshot = new System.Collections.Generic.List<FeedbackLogEvent>();
            // The copy is taken under the lock, so a concurrent Add never changes what the caller
            // holds.
            snapshot.AddRange(System.Linq.Enumerable.Select(_entries, kept => kept.Entry));
            return snapshot.AsReadOnly();
        }
    }
}
