namespace RevitAddin.Core;

/// <summary>
/// Decides whether a group stamp write may proceed: only over a blank value or over
/// what this process last wrote or was accepted as having introduced.
/// </summary>
/// <remarks>
/// Everything here is about the state of the document rather than when a decision is
/// made, so the decisions are the ones worth testing.
/// </remarks>
public sealed class ModelGroupStampMemo<TDocument> where TDocument : class
{
    private readonly System.Func<TDocument, TDocument, bool> _sameDocument;
    private TDocument? _document;
    /// <summary>
    /// Null means no successful scan is recorded for the current document, so the next ScanIfNeeded
    /// runs the scan.
    /// </summary>
    private Dictionary<long, string>? _desired;
    private bool _mayClearStamps;

    public ModelGroupStampMemo(System.Func<TDocument, TDocument, bool> sameDocument)
    {
        _sameDocument = sameDocument ?? throw new ArgumentNullException(nameof(sameDocument));
    }

    /// <summary>
    /// Establishes the document and runs the given scan only when the desired stamps,
    /// or whether clearing is allowed, differ from the last successful scan of it made
    /// in this process.
    /// </summary>
    /// <remarks>
    /// Do not call this expecting a fresh scan without forgetting the memo first.
    /// </remarks>
    public void ScanIfNeeded(
        TDocument document,
        IReadOnlyDictionary<long, string> desired,
        bool mayClearStamps,
        System.Func<bool> scanAndStamp)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(desired);
        ArgumentNullException.ThrowIfNull(scanAndStamp);

        // The first document seen keeps any existing claims. Claims are dropped only on a switch
        // to a different document.
        if (_document is not null && !_sameDocument(_document, document))
        {
            // A different document says nothing about ours, and nothing written into it is
            // evidence of a stamp in ours.
            _desired = null;
            _writtenClaims.Clear();
        }
        _document = document;

        // Skipping needs all three: a prior successful scan, the same stamps compared ordinally,
        // and the same clearing permission.
        if (_desired is not null && SameStamps(_desired, desired) && _mayClearStamps == mayClearStamps)
        {
            return;
        }

        // Only a scan that reports success advances the memo, so a failed one is retried
        // rather than declared clean while a write is still unaccounted for.
        if (scanAndStamp())
        {
            // Copied so that a caller later changing its dictionary cannot change what the memo
            // compares against.
            _desired = new Dictionary<long, string>(desired);
            _mayClearStamps = mayClearStamps;
        }
    }

    /// <summary>
    /// Whether an empty snapshot should still be applied: only when clearing is allowed
    /// and there is something it could clear, either readable groups before or claims
    /// this process wrote.
    /// </summary>
    public bool ShouldApplyEmptySnapshot(int priorReadableGroups, bool mayClearStamps) =>
        mayClearStamps && (priorReadableGroups > 0 || _writtenClaims.Count > 0);

    /// <summary>
    /// Per element, what this process last wrote or was accepted as having introduced --
    /// the claim a later pass compares the live value against.
    /// </summary>
    private readonly Dictionary<long, string> _writtenClaims = [];

    public ModelGroupStampAction Decide(
        long elementId,
        string current,
        string desired,
        bool mayClearStamps,
        bool isOwned)
    {
        // Never our claim to hold a value another tool set, whatever was written before.
        if (!isOwned)
        {
            return ModelGroupStampAction.None;
        }

        // Ordinal rather than culture-aware: these are our own instance names, and a culture
        // difference over the same characters must not turn an unchanged value into a write.
        var followed = _writtenClaims.TryGetValue(elementId, out var claimed)
            && string.Equals(claimed, current, StringComparison.Ordinal);
        if (desired is null)
        {
            if (current.Length == 0 || !mayClearStamps)
            {
                // Clearing is only allowed from a complete read of the receipts, and
                // never over a value this process did not write.
                return ModelGroupStampAction.None;
            }

            // Clears only when the live value still equals our last claim. Any other value is left
            // as someone else's.
            return followed
                ? ModelGroupStampAction.Clear
                : ModelGroupStampAction.PreserveHumanValue;
        }

        if (string.Equals(current, desired, StringComparison.Ordinal))
        {
            return ModelGroupStampAction.None;
        }

        // A blank is written over only when we hold no claim. If we wrote "G1" and the value is
        // now blank, someone blanked it, so it is preserved.
        var cleared = current.Length == 0 && claimed is null;
        return cleared || followed
            ? ModelGroupStampAction.Write
            : ModelGroupStampAction.PreserveHumanValue;
    }

    /// <summary>
    /// Replaces any earlier claim for the element, so only the latest written value counts as
    /// followed.
    /// </summary>
    public void RecordClaim(long elementId, string value) => _writtenClaims[elementId] = value;

    public void RecordCleared(long elementId) => _writtenClaims.Remove(elementId);

    private static bool SameStamps(IReadOnlyDictionary<long, string> prior, IReadOnlyDictionary<long, string> current)
    {
        // Equal counts plus every prior key matching in current is enough, because dictionary keys
        // are unique.
        if (prior.Count != current.Count)
        {
            return false;
        }

        foreach (var (elementId, value) in prior)
        {
            if (!current.TryGetValue(elementId, out var now) || !string.Equals(value, now, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public System.Action CaptureRollback()
    {
        var document = _document;
        // Snapshot taken now. Running the rollback discards claims recorded after this point and
        // restores the ones removed since.
        var claims = new Dictionary<long, string>(_writtenClaims);
        return () =>
        {
            // _desired is deliberately not restored. It records what the last scan found the
            // desired stamps to be, not whether that desire has been written, so a restored
            // match could let the retried pass skip exactly the writes whose first attempt
            // failed. Nulling it just re-runs the scan on the retry.
            _document = document;
            _desired = null;
            _writtenClaims.Clear();
            foreach (var (elementId, claimed) in claims)
            {
                _writtenClaims[elementId] = claimed;
            }
        };
    }

    /// <summary>Forget the stamps, but not the document they were established for.</summary>
    public void InvalidateScan() => _desired = null;

    /// Forget everything, document included, for when the whole model was replaced.
    public void Invalidate()
    {
        // Unlike InvalidateScan, this also drops the claims, so nothing written earlier still
        // counts as followed.
        _document = null;
        _desired = null;
        _writtenClaims.Clear();
    }
}
