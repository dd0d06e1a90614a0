namespace RevitAddin.Core;

/// <summary>
/// The delete-side pendency seam. Human deletes are held from capture (keyed by the captured Revit ElementId)
/// or from an explicit <see cref="Hold"/> until their conclusions settle. A design-restoring conclusion leaves
/// its receipt Awaited until the shown snapshot covers that receipt.
/// With preserved absence, a hold whose element the shown design still names stays Missing. The
/// <see cref="SourceRepair"/> owner is told when that side changes.
/// Recovered keys are reported as held for the current recovered scope until released.
/// </summary>
public sealed class HumanDeleteHolds
{
    /// <param name="preserveNativeAbsence">
    /// When <c>true</c>, new holds preserve absence: a settled hold whose shown design still names the element
    /// stays Missing instead of releasing. When <c>false</c>, holds release once their receipts are covered.
    /// </param>
    public HumanDeleteHolds(bool preserveNativeAbsence = false)
    {
        _preserveNativeAbsence = preserveNativeAbsence;
        _gate = new();
        // Keys match by exact ordinal text, so names that differ only in case are separate holds.
        _holds = new(StringComparer.Ordinal);
        _capturedKeyByElementId = [];
        _recoveredKeys = new(StringComparer.Ordinal);
        _recoveredScope = string.Empty;
    }

    private sealed class KeyHold
    {
        public bool PreserveAbsence { get; set; }
        public List<ModelReceipt> Awaited { get; } = [];
        public bool Missing { get; set; }
        /// <summary>The last side the repair owner was TOLD about, so repeated reads of an unchanged answer stay silent.</summary>
        public bool RepairReported { get; set; }
        /// <summary>Human conclusions still awaited for this design key.</summary>
        public int Unsettled { get; set; }
    }

    private readonly bool _preserveNativeAbsence;
    private readonly object _gate;
    private readonly Dictionary<string, KeyHold> _holds;
    /// <summary>Captured ElementId → key, so the deleted-event release finds the hold without knowing it.</summary>
    private readonly Dictionary<long, string> _capturedKeyByElementId;
    /// <summary>Recovered keys per document scope.</summary>
    private readonly Dictionary<string, HashSet<string>> _recoveredKeys;
    private string _recoveredScope;

    /// <summary>Set the scope recovered holds answer for (the open file): a key recovered from ANOTHER file is not reported until that scope is set.</summary>
    public void SetRecoveredScope(string documentKey) { lock (_gate) { _recoveredScope = documentKey; } }

    /// <summary>
    /// Hold a recovered key in the given document scope; it is reported by <see cref="Held"/> while that scope is
    /// the recovered scope, until <see cref="ReleaseRecovered"/> removes it.
    /// </summary>
    public void HoldRecovered(string key, string documentKey = "")
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        lock (_gate)
        {
            if (!_recoveredKeys.TryGetValue(documentKey, out var keys))
            { keys = new(StringComparer.Ordinal); _recoveredKeys.Add(documentKey, keys); }
            keys.Add(key);
        }
    }

    /// <summary>
    /// Release ONE recovered key from the given document scope. Idempotent.
    /// </summary>
    public void ReleaseRecovered(string key, string documentKey = "")
    { lock (_gate) { if (_recoveredKeys.TryGetValue(documentKey, out var keys)) keys.Remove(key); } }

    /// <summary>Where warnings about holds settled against another branch go.</summary>
    public Action<string>? Warn { get; set; }

    /// <summary>
    /// The REPAIR OWNER's seam: fires with <c>true</c> when a key's hold turns Missing (the shown design still names
    /// the deleted element) and with <c>false</c> when that ends — once per transition.
    /// </summary>
    public Action<string, bool>? SourceRepair { get; set; }

    /// <summary>
    /// Hold a human delete from the instant its deletion is captured, keyed by the captured ElementId, until
    /// <see cref="ReleaseCaptured"/> or <see cref="CancelCaptured"/> ends it.
    /// </summary>
    public void HoldCaptured(long elementId, string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        lock (_gate)
        {
            // Exactly once per captured id: a replayed/duplicate event must not re-open a hold whose conclusion
            // already ran (that orphan would outlive the handler and pin restores for the rest of the run).
            if (_capturedKeyByElementId.TryAdd(elementId, key))
                HoldOf(key).Unsettled++;
        }
    }

    /// <summary>
    /// Drop a capture without settling it: the hold is released outright when nothing else keeps it.
    /// </summary>
    public void CancelCaptured(long elementId)
    {
        // The mapped id added one Unsettled to this key in HoldCaptured, so the hold is found by
        // indexer.
        lock (_gate)
        {
            if (!_capturedKeyByElementId.Remove(elementId, out var key))
                return;
            var hold = _holds[key];
            hold.Unsettled--;
            // Unlike Unsettle, a cancel never marks the hold Missing, so a dropped capture cannot
            // leave a preserved absence behind.
            if (hold.Unsettled == 0 && hold.Awaited.Count == 0 && !hold.Missing)
                _holds.Remove(key);
        }
    }

    /// <summary>
    /// Release a captured deletion that became known. Idempotent.
    /// </summary>
    public void ReleaseCaptured(long elementId)
    {
        lock (_gate)
        {
            if (_capturedKeyByElementId.Remove(elementId, out var key))
                Unsettle(key);
        }
    }

    /// <summary>
    /// Begin holding a human edit's conclusion, BEFORE its handler does anything that can trigger the cascade;
    /// each hold is settled later by <see cref="Conclude"/>.
    /// </summary>
    public void Hold(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        lock (_gate) { HoldOf(key).Unsettled++; }
    }

    /// <summary>
    /// End one human conclusion instance on the key's hold. A design-restoring conclusion with a receipt keeps
    /// that receipt Awaited until the shown snapshot covers it. A conclusion for a key with no open instance is ignored.
    /// </summary>
    public void Conclude(string key, HumanEditConclusion outcome)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(outcome);
        lock (_gate)
        {
            // A conclusion with no open instance would drive Unsettled below zero, so it is
            // dropped.
            if (!_holds.TryGetValue(key, out var hold) || hold.Unsettled == 0)
                return;
            // Only a default Conclusion carrying a receipt is awaited. When absence preservation
            // is on, the hold must also still preserve absence, because ClearDelivered turns that
            // off.
            if (outcome.Conclusion == default && outcome.Receipt is { } receipt
                && (!_preserveNativeAbsence || hold.PreserveAbsence))
                hold.Awaited.Add(receipt);
            // The receipt is added first so that Unsettle sees Awaited non-empty and neither marks
            // the hold Missing nor removes it.
            Unsettle(key);
        }
    }

    /// <summary>
    /// The design keys that must not release against this snapshot: recovered keys of the current scope, plus
    /// every hold that still has unsettled conclusions, uncovered receipts, or a Missing element.
    /// </summary>
    public IReadOnlyCollection<string> Held(string snapshotBranchId, long? snapshotRevision, Func<string, bool>? stillPresent = null)
    {
        // Release/hold decides in the lock; the pendency seam reports AFTER it: a SourceRepair
        // subscriber may take its own lock, which must never span this hook.
        var warnings = new List<string>();
        var held = new List<string>();
        var sideChanges = new List<(string Key, bool Missing)>();
        lock (_gate)
        {
            _recoveredKeys.TryGetValue(_recoveredScope, out var recovered);
            if (recovered is not null)
                held.AddRange(recovered);
            // With no holds, only the recovered keys of the current scope are held.
            if (_holds.Count == 0)
                return held;
            // This iterates a copy because holds are removed inside the loop.
            foreach (var (key, hold) in _holds.ToArray())
            {
                // A null present means unknown, which neither starts nor ends a Missing state.
                bool? present = stillPresent is null ? null : stillPresent(key);
                hold.Awaited.RemoveAll(receipt =>
                {
                    if (!SettledBy(key, receipt,
                        snapshotBranchId, snapshotRevision, warnings, present == true)) return false;
                    // A covered receipt on a preserving hold turns Missing only when the element
                    // is known to still be present.
                    hold.Missing |= hold.PreserveAbsence && present == true;
                    return true;
                });
                // PRESERVED ABSENCE: held while the shown design still names the element; an unknown read keeps the marker.
                if (hold.Missing)
                {
                    // Only a read of false clears Missing. An unknown read keeps it.
                    hold.Missing = present != false;
                    // The owner hears only a change from the last reported side, so a repeated
                    // Held call reports nothing new.
                    if (hold.Missing != hold.RepairReported) { sideChanges.Add((key, hold.Missing)); hold.RepairReported = hold.Missing; }
                }
                if (hold.Unsettled > 0 || hold.Awaited.Count > 0 || hold.Missing)
                { if (recovered?.Contains(key) != true) held.Add(key); }
                else _holds.Remove(key);
            }
        }
        // Callbacks run outside the lock so that a subscriber taking its own lock cannot deadlock
        // with callers of this class.
        foreach (var warning in warnings) Warn?.Invoke(warning);
        foreach (var (key, missing) in sideChanges) SourceRepair?.Invoke(key, missing);
        return held;
    }

    /// <summary>
    /// Drop the awaited receipts and the Missing state of every held key; keys that were reported to the repair
    /// owner are reported released, and holds without unsettled conclusions are released outright.
    /// </summary>
    public void ClearDelivered()
    {
        var repairs = new List<string>();
        lock (_gate)
        {
            foreach (var (key, hold) in _holds.ToArray())
            {
                hold.Awaited.Clear();
                hold.Missing = false;
                // Clearing PreserveAbsence stops a later Unsettle or receipt from marking this
                // hold Missing again until HoldOf re-arms it.
                hold.PreserveAbsence = false;
                if (hold.RepairReported) { repairs.Add(key); hold.RepairReported = false; }
                if (hold.Unsettled == 0) _holds.Remove(key);
            }
        }
        foreach (var key in repairs) SourceRepair?.Invoke(key, false);
    }

    private KeyHold HoldOf(string key)
    {
        if (!_holds.TryGetValue(key, out var hold))
        {
            hold = new KeyHold();
            _holds[key] = hold;
        }
        // Every new hold instance re-arms PreserveAbsence from the constructor setting, including
        // on a hold that ClearDelivered reset.
        hold.PreserveAbsence = _preserveNativeAbsence;
        return hold;
    }

    private void Unsettle(string key)
    {
        var hold = _holds[key];
        hold.Unsettled--;
        // The last conclusion settling with no receipt left marks a preserving hold Missing, which
        // keeps it alive below.
        hold.Missing |= hold.PreserveAbsence && hold.Unsettled == 0 && hold.Awaited.Count == 0;
        if (hold.Unsettled == 0 && hold.Awaited.Count == 0 && !hold.Missing) _holds.Remove(key);
    }

    private static bool SettledBy(string key, ModelReceipt receipt, string? snapshotBranchId, long? snapshotRevision, List<string> warnings, bool stillPresent)
    {
        // Without a shown snapshot, no receipt counts as covered.
        if (snapshotBranchId is null || snapshotRevision is null)
            return false;
        if (!string.Equals(snapshotBranchId, receipt.BranchId, StringComparison.Ordinal))
        {
            warnings.Add($"[forward] the human delete of '{key}' landed on branch '{receipt.BranchId}' (revision {receipt.ContentRevision}), but the design now shown is branch '{snapshotBranchId}', which "
                + (stillPresent
                    ? "still names the deleted element; it remains absent until its source is repaired"
                    : "does not hold that delete; forward apply follows the shown design for that element again"));
            // A receipt from another branch counts as settled after a warning, since that snapshot
            // can never cover it.
            return true;
        }
        // A receipt at revision 12 is covered by a snapshot at revision 12 or 13, but not by one
        // at 11.
        return snapshotRevision.Value >= receipt.ContentRevision;
    }
}
