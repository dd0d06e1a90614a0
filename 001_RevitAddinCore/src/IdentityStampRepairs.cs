/*
 * Tracks identity stamps that failed to commit on created elements and retries them later, with
 * one repair per key, in the active document only. CaptureFailedCreation records a failure and
 * reports a finding to the sink. Apply re-reads each element, checks that the binding and the
 * human's identity values still hold, and rewrites the stamp through the host, clearing findings
 * on success. A repair gets at most RetryLimit attempts and becomes eligible only after the sink's
 * DrainVersion advances. All state sits behind one lock, while host and binding calls run outside
 * it and are rechecked afterwards.
 */
using System.Collections.Concurrent;

namespace RevitAddin.Core;

public sealed class IdentityStampRepairs
{
    /// <summary>
    /// Attempts allowed per arming; once this is reached, a repair waits until a document switch,
    /// ObserveDesign or a watched human change resets Attempts to zero.
    /// </summary>
    private const int RetryLimit = 2;
    private readonly object _gate = new();
    private readonly Dictionary<(string DocumentKey, string SourceName), Repair> _repairs = [];
    /// <summary>
    /// Reverse index from (document, element id) to the repair keys watching that element; Index
    /// and Unindex keep it matched to _repairs.
    /// </summary>
    private readonly Dictionary<(string DocumentKey, long ElementId), HashSet<(string DocumentKey, string SourceName)>> _watched = [];
    private string? _activeDocument;
    /// <summary>
    /// Bumped on each switch or rename of the active document, so candidates snapshotted earlier no
    /// longer pass IsCurrentLocked.
    /// </summary>
    private long _documentGeneration;
    private ListInapplicableIntentSink? _sink;

    public IdentityStampRepairs(ListInapplicableIntentSink sink)
    {
        _sink = sink;
    }

    public int Count
    {
        get { lock (_gate) { return _repairs.Count; } }
    }

    public bool HasPendingWork
    {
        // True when the active document has any repair still under RetryLimit; unlike the filter
        // in Apply, it ignores DrainVersion.
        get
        {
            lock (_gate)
                return _activeDocument is not null
                    && _repairs.Values.Any(repair => repair.Target.DocumentKey == _activeDocument
                        && repair.Attempts < RetryLimit);
        }
    }

    public void CaptureFailedCreation(IdentityStampTarget target, IdentityStampAttempt attempt)
    {
        if (attempt.Outcome == IdentityStampOutcome.Committed) return;
        lock (_gate)
        {
            // Dropping an earlier repair for the same key first makes the sink forget its findings
            // before the new failure is reported.
            Retire(target.RepairKey);
            // The repair starts at the sink's current DrainVersion, so Apply will not pick it up
            // until the sink drains again.
            var repair = new Repair(target, _sink?.DrainVersion ?? 0);
            ReportFailure(repair, attempt);
            // Without a document key, unique id or sink, the finding is still reported, but its
            // producer is forgotten at once instead of tracked.
            if (string.IsNullOrEmpty(target.DocumentKey) || string.IsNullOrEmpty(target.UniqueId) || _sink is null)
            { _sink?.ForgetProducer(target.FindingName, repair.Fields, repair); return; }
            _repairs[target.RepairKey] = repair;
            Index(repair);
        }
    }

    /// <summary>
    /// Returns the stored target for that key pair only when it belongs to the active document.
    /// </summary>
    public IdentityStampTarget? PendingChildTarget(string ownerSourceName, string sourceName)
    {
        lock (_gate)
            return _repairs.TryGetValue((ownerSourceName, sourceName), out var repair)
                && repair.Target.DocumentKey == _activeDocument ? repair.Target : null;
    }

    public void CompleteChild(string ownerSourceName, string sourceName)
    {
        lock (_gate)
        {
            if (!_repairs.TryGetValue((ownerSourceName, sourceName), out var repair)) return;
            // Every field this repair produced is reported clean before it is retired; an unknown
            // key does nothing.
            foreach (var field in repair.Fields)
                _sink?.ReportCleanProduced(repair.Target.FindingName, field, repair);
            Retire(repair.Target.RepairKey);
        }
    }

    public void SetActiveDocument(string? documentKey)
    {
        lock (_gate)
        {
            // Setting the same document again leaves attempt counts and the generation untouched.
            if (_activeDocument == documentKey) return;
            _activeDocument = documentKey;
            _documentGeneration++;
            RearmActive();
        }
    }

    public void ObserveDesign(IReadOnlySet<string> sourceNames)
    {
        lock (_gate)
        {
            // Keys are copied first because Retire removes from _repairs during the loop. The
            // owner name comes from FanOutKey.ParentOf, or the name itself when it has no parent,
            // and the repair is retired when that owner is absent from sourceNames.
            foreach (var key in _repairs.Keys.ToArray())
            {
                var sourceName = key.DocumentKey ?? key.SourceName;
                var ownerSourceName = FanOutKey.ParentOf(sourceName) ?? sourceName;
                if (!sourceNames.Contains(ownerSourceName)) Retire(key);
            }
            RearmActive();
        }
    }

    private void RearmActive()
    {
        // Gives every repair in the active document a fresh set of RetryLimit attempts.
        foreach (var repair in _repairs.Values)
            if (repair.Target.DocumentKey == _activeDocument) repair.Attempts = 0;
    }

    public bool ObserveHumanChanges(string? documentKey, IEnumerable<long> elementIds, bool isEcho)
    {
        // Echoes and changes to any document other than the active one rearm nothing and return
        // false.
        if (isEcho || documentKey is null) return false;
        lock (_gate)
        {
            if (documentKey != _activeDocument) return false;
            var rearmed = false;
            foreach (var id in elementIds)
                if (_watched.TryGetValue((documentKey, id), out var owners))
                    foreach (var owner in owners)
                    {
                        // Indexing directly holds because every key in _watched belongs to a
                        // repair still in _repairs.
                        _repairs[owner].Attempts = 0;
                        rearmed = true;
                    }
            return rearmed;
        }
    }

    public void RenameDocumentKey(string oldKey, string newKey)
    {
        lock (_gate)
        {
            foreach (var repair in _repairs.Values.Where(r => r.Target.DocumentKey == oldKey))
            {
                // Unindex runs before the key change because _watched keys include the document
                // key; the new Target record also makes in-flight candidates fail the reference
                // check in IsCurrentLocked.
                Unindex(repair);
                repair.Target = repair.Target with { DocumentKey = newKey };
                Index(repair);
            }
            if (_activeDocument == oldKey) { _activeDocument = newKey; _documentGeneration++; }
        }
    }

    public void Reset()
    {
        // Retiring each key, rather than clearing the maps, also tells the sink to forget every
        // repair's findings.
        lock (_gate)
            foreach (var key in _repairs.Keys.ToArray())
                Retire(key);
    }

    public int Apply(string documentKey, Func<IdentityStampTarget, bool> stillBound,
        IIdentityStampRepairHost host, CancellationToken token, PassDeadline deadline,
        IClock clock)
    {
        if (documentKey is null) return 0;
        RepairCandidate[] candidates;
        lock (_gate)
        {
            if (documentKey != _activeDocument) return 0;
            // Candidates are snapshotted under the lock with the current generation; host and
            // binding calls then run outside it, so each later step rechecks the candidate before
            // touching state.
            candidates = _repairs.Values
                .Where(repair => repair.Target.DocumentKey == documentKey
                    && repair.Attempts < RetryLimit
                    && _sink!.DrainVersion > repair.LastDrain)
                .Select(repair => new RepairCandidate(repair, repair.Target, _documentGeneration))
                .ToArray();
        }
        var attempted = 0;
        foreach (var candidate in candidates)
        {
            var (repair, target, _) = candidate;
            if (token.IsCancellationRequested || deadline.Expired(clock.Now)) break;
            // Binding is confirmed both before and after the stamp read, since that read runs
            // outside the lock and the repair may be retired meanwhile.
            if (!ConfirmBinding(candidate, stillBound)) continue;
            var observed = host.ReadIdentityStamp(target.ElementId);
            if (!ConfirmBinding(candidate, stillBound)) continue;
            // Retired without a finding when the element now reports another document, no unique
            // id or a different one, or when MonitoredElementRule blocks it.
            if (observed?.DocumentKey != documentKey || string.IsNullOrEmpty(observed.UniqueId)
                || observed.UniqueId != target.UniqueId || MonitoredElementRule.Blocks(observed.MonitorsLinkElement))
            {
                lock (_gate) if (IsCurrentLocked(candidate)) Retire(target.RepairKey);
                continue;
            }
            // Each live value must equal its baseline or its intended value: with baseline source
            // name A and intended B, a live C counts as a human change, so a high-severity finding
            // is reported and the repair is parked at RetryLimit.
            if (!PreservesHumanIdentity(target, observed.Values))
            {
                lock (_gate)
                {
                    if (!IsCurrentLocked(candidate)) continue;
                    repair.Fields.Add("identity");
                    _sink!.ReportProduced(new InapplicableIntent(target.FindingName,
                        "identity", "repair the created element's identity stamp",
                        "the human's identity values are preserved",
                        "identity values changed since the refused stamp; restore the original or intended identity to retry",
                        "high", null, null, null), repair);
                    repair.Attempts = RetryLimit;
                    repair.LastDrain = _sink.DrainVersion;
                }
                continue;
            }
            // The deadline and cancellation are checked again just before the write.
            if (token.IsCancellationRequested || deadline.Expired(clock.Now)) break;
            lock (_gate)
                if (!IsCurrentLocked(candidate)) continue;
            var attempt = host.RepairIdentityStamp(target);
            lock (_gate)
            {
                // The result of a write made after the candidate went stale is dropped without
                // counting an attempt.
                if (!IsCurrentLocked(candidate)) continue;
                repair.Attempts++;
                // Recording the drain version makes any retry wait for the next sink drain.
                repair.LastDrain = _sink!.DrainVersion;
                if (attempt.Outcome == IdentityStampOutcome.Committed)
                {
                    // A repair that raised its own identity finding clears it as produced;
                    // otherwise a plain clean is reported for the field.
                    if (repair.Fields.Contains("identity"))
                        _sink.ReportCleanProduced(repair.Target.FindingName, "identity", repair);
                    else
                        _sink.ReportClean(repair.Target.FindingName, "identity");
                    if (repair.Fields.Contains("join"))
                        _sink.ReportCleanProduced(repair.Target.FindingName, "join", repair);
                    Retire(repair.Target.RepairKey);
                    // The return value counts committed repairs only.
                    attempted++;
                }
                else
                {
                    // Unindexing before ReportFailure and reindexing after keeps _watched in step
                    // with any join ids the failure adds to WatchedIds.
                    Unindex(repair);
                    ReportFailure(repair, attempt);
                    Index(repair);
                }
            }
        }
        return attempted;
    }

    /// <summary>
    /// Eligibility is checked around the unlocked stillBound call; an unbound element retires its
    /// repair only if the candidate is still eligible afterwards.
    /// </summary>
    private bool ConfirmBinding(RepairCandidate candidate, Func<IdentityStampTarget, bool> stillBound)
    {
        lock (_gate) { if (!IsEligibleLocked(candidate)) return false; }
        var bound = stillBound(candidate.Target);
        lock (_gate)
        {
            if (!IsEligibleLocked(candidate)) return false;
            if (!bound) Retire(candidate.Target.RepairKey);
            return bound;
        }
    }

    /// <summary>
    /// Eligible means current, under RetryLimit, and with a sink drain since the last attempt or
    /// capture.
    /// </summary>
    private bool IsEligibleLocked(RepairCandidate candidate)
        => IsCurrentLocked(candidate)
           && candidate.Repair.Attempts < RetryLimit
           && _sink!.DrainVersion > candidate.Repair.LastDrain;

    /// <summary>
    /// Current means the generation and active document are unchanged, Target was not replaced by a
    /// rename, and the map still holds this exact Repair object rather than a retired or recaptured
    /// one.
    /// </summary>
    private bool IsCurrentLocked(RepairCandidate candidate)
        => _documentGeneration == candidate.DocumentGeneration
           && _activeDocument == candidate.Target.DocumentKey
           && ReferenceEquals(candidate.Repair.Target, candidate.Target)
           && _repairs.TryGetValue(candidate.Target.RepairKey, out var current)
           && ReferenceEquals(current, candidate.Repair);

    /// <summary>
    /// IfcGuid is taken as observed; the source name is taken as observed only when the target's
    /// name is stamped, and Uid only when the target has one, otherwise both come from the
    /// baseline.
    /// </summary>
    public static IdentityStampValues AcceptedAfterWrite(
        IdentityStampTarget target, IdentityStampValues observed)
        => new(observed.IfcGuid,
            ElementIdentityStamp.StampsSourceName(target.SourceName) ? observed.SourceName
                : target.Baseline.SourceName, target.Uid is null ? target.Baseline.Uid : observed.Uid);

    /// <summary>
    /// The intended IfcGuid is Identity.IfcGlobalId; an unstamped source name must equal its
    /// baseline; Uid is checked only when the target has one, with null compared as empty.
    /// </summary>
    public static bool PreservesHumanIdentity(IdentityStampTarget target, IdentityStampValues live)
        => UnchangedOrIntended(live.IfcGuid, target.Baseline.IfcGuid, target.Identity.IfcGlobalId)
           && UnchangedOrIntended(live.SourceName, target.Baseline.SourceName,
               ElementIdentityStamp.StampsSourceName(target.SourceName) ? target.SourceName : target.Baseline.SourceName)
           && (target.Uid is null || UnchangedOrIntended(live.Uid ?? string.Empty,
               target.Baseline.Uid ?? string.Empty, target.Uid));

    private static bool UnchangedOrIntended(string live, string baseline, string intended)
        => live == baseline || live == intended;

    private void ReportFailure(Repair repair, IdentityStampAttempt attempt)
    {
        // An uncommitted attempt blocked by unowned joins yields a join refusal; any other outcome
        // yields the unstamped-identity finding.
        var stampIntent = attempt.Outcome == IdentityStampOutcome.NotCommitted
            && attempt.UnownedJoinIds.Count > 0
            ? JoinFailurePolicy.UnownedJoinRefusal(repair.Target.FindingName,
                repair.Target.Kind, attempt.UnownedJoinIds, JoinBlockedOperation.StampIdentity)
            : ElementIdentityStamp.UnstampedFinding(repair.Target.FindingName,
                repair.Target.Kind, attempt.Outcome);
        repair.Fields.Add(stampIntent.Field);
        // Watching the unowned join elements lets a human edit to any of them rearm this repair.
        repair.WatchedIds.UnionWith(attempt.UnownedJoinIds);
        _sink?.ReportProduced(stampIntent, repair);
    }

    private void Index(Repair repair)
    {
        foreach (var id in repair.WatchedIds)
        {
            var key = (repair.Target.DocumentKey, id);
            // Owner sets are created on first use and removed by Unindex once empty.
            if (!_watched.TryGetValue(key, out var owners))
                _watched[key] = owners = [];
            owners.Add(repair.Target.RepairKey);
        }
    }

    private void Unindex(Repair repair)
    {
        foreach (var id in repair.WatchedIds)
        {
            var key = (repair.Target.DocumentKey, id);
            if (!_watched.TryGetValue(key, out var owners)) continue;
            owners.Remove(repair.Target.RepairKey);
            if (owners.Count == 0) _watched.Remove(key);
        }
    }

    private void Retire((string DocumentKey, string SourceName) key)
    {
        // Retiring an absent key does nothing; otherwise the repair leaves both maps and the sink
        // forgets its findings.
        if (!_repairs.Remove(key, out var repair)) return;
        Unindex(repair);
        _sink?.ForgetProducer(repair.Target.FindingName, repair.Fields, repair);
    }

    /// <summary>
    /// Snapshot of a repair, the Target reference it had and the generation at selection, all
    /// compared by IsCurrentLocked.
    /// </summary>
    private readonly record struct RepairCandidate(
        Repair Repair, IdentityStampTarget Target, long DocumentGeneration)
    {
    }

    private sealed class Repair
    {
        public Repair(IdentityStampTarget target, long drain)
        {
            Target = target;
            // Watches the created element, plus its owner element when there is one.
            WatchedIds = target.Owner is null ? new HashSet<long> { target.ElementId }
                : new HashSet<long> { target.ElementId, target.Owner.ElementId };
            LastDrain = drain;
        }

        public IdentityStampTarget Target { get; set; }
        public HashSet<string> Fields { get; } = new(StringComparer.Ordinal);
        public HashSet<long> WatchedIds { get; }
        public int Attempts { get; set; }
        public long LastDrain { get; set; }
    }
}
