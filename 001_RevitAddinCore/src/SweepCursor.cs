namespace RevitAddin.Core;

/// <summary>
/// A resumable cursor over an ordered list of element ids. It is the pure half of a time-boxed
/// sweep.
///
/// <para>
/// <b>Contract.</b> <see cref="NextSlice"/> walks the list in order, starting where the last call
/// stopped. It can be called repeatedly until <see cref="Complete"/> is true. Each call returns at
/// most <c>maxItems</c> ids. If the list is re-supplied and differs from the one last consumed, the
/// cursor detects this through a fingerprint and restarts at 0. It does not silently skip or
/// double-emit items. The fingerprint is the count, a hash of every id, and both endpoints.
/// </para>
///
/// <para>
/// This is pure data manipulation with no Revit API dependency. It uses only <c>long</c> ids and
/// BCL list types, so it can be tested without a Revit process.
/// </para>
/// </summary>
public sealed class SweepCursor
{
    private int _position;
    private long _lastFirstId;
    private long _lastLastId;
    private long _lastHash;
    /// <summary>
    /// -1 never equals a real count, so the first NextSlice always takes the restart branch and
    /// records the list.
    /// </summary>
    private int _lastCount = -1;

    /// <summary>
    /// True when a list has been observed and <c>_position &gt;= _lastCount</c>.
    /// <c>_lastCount &lt; 0</c> means "no list observed yet" or freshly <see cref="Reset"/>. That
    /// state counts as NOT complete, so a new or reset cursor can't be mistaken for a finished empty
    /// sweep.
    /// </summary>
    public bool Complete => _lastCount >= 0 && _position >= _lastCount;

    /// <summary>
    /// Index of the next unconsumed item in the last-supplied list. It equals the number of items
    /// already returned since construction, since the last <see cref="Reset"/>, or since the last
    /// restart.
    /// </summary>
    public int Position => _position;

    /// <summary>
    /// Returns up to <paramref name="maxItems"/> ids from <paramref name="ids"/>, in order, starting
    /// where the last call stopped. Once the cursor is <see cref="Complete"/> against this same list,
    /// it returns an empty list; this is a normal terminal state, not an exception. Callers loop
    /// until <see cref="Complete"/>. If <paramref name="ids"/> changed since the last call (count,
    /// hash or endpoints differ), the cursor restarts at 0 against the new list.
    /// </summary>
    /// <param name="ids">
    /// The current, ordered list of element ids. It is compared against the list used on the
    /// previous call to detect a changed collection.
    /// </param>
    /// <param name="maxItems">
    /// Upper bound on how many ids to return this call. A non-positive value returns empty and does
    /// NOT advance the cursor.
    /// </param>
    public IReadOnlyList<long> NextSlice(IReadOnlyList<long> ids, int maxItems)
    {
        // The fingerprint is recomputed on every call, so each slice costs O(n) over the whole
        // list, not O(maxItems).
        long h = Fingerprint(ids);
        // Restarting at 0 on any mismatch keeps a stale position from being resumed against a
        // different list.
        if (!MatchesLastList(ids, h))
        {
            _position = 0;
            _lastCount = ids.Count;
            // For an empty list the endpoints stay 0; MatchesLastList never reads them when the
            // count is 0.
            _lastFirstId = ids.Count > 0 ? ids[0] : 0L;
            _lastLastId = ids.Count > 0 ? ids[ids.Count - 1] : 0L;
            _lastHash = h;
        }

        // The list is recorded above even when maxItems is non-positive, so a changed list still
        // resets the position.
        if (maxItems <= 0 || _position >= ids.Count)
        {
            // Polling an already-complete cursor returns the shared empty array instead of
            // allocating a new one on each call.
            return Array.Empty<long>();
        }

        // Example: 10 ids, position 8, maxItems 5 gives take 2, and the cursor becomes Complete.
        int take = Math.Min(maxItems, ids.Count - _position);
        // The slice is a fresh copy, so it stays the same if the caller's list is later changed.
        long[] slice = new long[take];
        for (int i = 0; i < take; i++)
            slice[i] = ids[_position + i];

        _position += take;
        return slice;
    }

    /// <summary>
    /// Resets the cursor to "no list observed yet". The next <see cref="NextSlice"/> call then starts
    /// cleanly at 0, exactly as if the cursor were freshly constructed.
    /// </summary>
    public void Reset()
    {
        // The stale hash and endpoints are kept, and a count of -1 alone forces the next call to
        // restart.
        _position = 0;
        _lastCount = -1;
    }

    /// <summary>
    /// True when count, <see cref="Fingerprint"/> and both endpoints say that <paramref name="ids"/>
    /// is the same sequence the last <see cref="NextSlice"/> call was given. In that case, resuming at
    /// the cached <c>_position</c> is correct. This is never a <c>ReferenceEquals</c> check: a caller
    /// that re-enumerates hands over a new list even when it holds the same ids in the same order.
    /// </summary>
    private bool MatchesLastList(IReadOnlyList<long> ids, long hash)
    {
        if (_lastCount != ids.Count || hash != _lastHash)
        {
            return false;
        }
        // Two empty lists with equal count and hash match, since there are no endpoints to
        // compare.
        if (ids.Count == 0)
        {
            return true;
        }
        return ids[0] == _lastFirstId && ids[ids.Count - 1] == _lastLastId;
    }

    /// <summary>
    /// A 64-bit FNV-1a style fold over every id, done in a single O(n) pass. An insertion, deletion
    /// or value change in the middle of the list changes the hash, even when the count and both
    /// endpoints stay the same.
    /// </summary>
    private static long Fingerprint(IReadOnlyList<long> ids)
    {
        // unchecked makes the multiply wrap modulo 2^64 and lets negative ids and the result cast
        // bitwise, even in a checked build.
        unchecked
        {
            const ulong Offset = 14695981039346656037UL;
            const ulong Prime = 1099511628211UL;
            ulong h = Offset;
            for (int i = 0; i < ids.Count; i++)
            {
                h = (h ^ (ulong)ids[i]) * Prime;
            }
            return (long)h;
        }
    }
}
