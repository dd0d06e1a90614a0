namespace RevitAddin.Core;

/// <summary>
/// Buffer-backed sink, mirroring PayloadWarningSink: produced in the external event, drained on the add-in
/// thread. A batch stops at its first failure, so a refusal that ends one call would otherwise surface at the
/// head of a LATER, unrelated front-end call -- the exact misattribution this whole surface exists to stop.
/// Locking is therefore LAST-RESORT containment, not the steady-state design (see DrainVersion).
/// </summary>
public sealed class ListInapplicableIntentSink : IInapplicableIntentSink
{
    // WHY the lock still stays: a worker that outlived its bounded wait keeps producing after the drain,
    // and InvokeSafely returns early on timeout, leaving overlap possible. Unlocked, that drain could hand
    // worker-B's intent to call A or lose it outright. The lock makes parked writes LAND somewhere
    // attributable; DrainVersion separately makes parked writes DETECTABLE.
    private readonly object _gate = new();
    private readonly List<InapplicableIntent> _reports = [];
    private readonly HashSet<string> _reportedKeys = new(StringComparer.Ordinal);
    private readonly List<string> _clean = [];
    private readonly List<InapplicableIntentBatch> _restored = [];
    /// <summary>
    /// A null member marks the key as force-owned. Producerless reports and ForgetProducer add it,
    /// and while it is present ReportCleanProduced can never empty the set.
    /// </summary>
    private readonly Dictionary<string, HashSet<object>> _producers = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-key counters that survive Drain. Every report and every committed clean on a key
    /// advances its counter, which is what lets CurrentBatch notice a later write.
    /// </summary>
    private readonly Dictionary<string, long> _versions = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by reference because value-equal intents from different sources each need their own
    /// stamp; ReportsSince and Retract depend on telling them apart.
    /// </summary>
    private readonly Dictionary<InapplicableIntent, long> _reportOrder = new(ReferenceEqualityComparer.Instance);
    private long _drainVersion;
    /// <summary>
    /// Never reset, not even by Drain, so a ReportMark taken before a drain still compares
    /// correctly against later reports.
    /// </summary>
    private long _lastReport;

    // Advances once per Drain, so a parked write that lands after a drain is detectable by comparing
    // the counter before and after.
    public long DrainVersion { get { lock (_gate) return _drainVersion; } }

    /// <summary>
    /// The keys of up to five DISTINCT HIGH inapplicable intents, in first-occurrence order, separated from
    /// <see cref="Drain"/> because the Error condition reads the same surface BEFORE a call's outcome is
    /// known. Only high severity qualifies, matching IntentExecution's public rule: a medium refusal rode
    /// along with a call that otherwise succeeded, so it can never make those calls error.
    /// </summary>
    public IReadOnlyList<string> PendingErrorKeys()
    {
        // Take runs after Distinct, so five reports on "W1.Width" count as one key and up to four
        // other keys still fit. Medium and low reports never appear here.
        lock (_gate)
            return _reports.Where(report => report.Severity == InapplicableIntent.SeverityHigh)
                .Select(report => report.Key)
                .Distinct(StringComparer.Ordinal).Take(5).ToList();
    }

    public void Report(InapplicableIntent inapplicableIntent)
    {
        ArgumentNullException.ThrowIfNull(inapplicableIntent);
        lock (_gate) ReportLocked(inapplicableIntent, producer: null);
    }

    /// <summary>
    /// A producer-attributed report. Producerless <see cref="Report"/> still marks force-owned because
    /// system guards and unattributed CHECK/test callers are not retractable third-party producers.
    /// </summary>
    public void ReportProduced(InapplicableIntent finding, object producer)
    {
        lock (_gate) ReportLocked(finding, producer);
    }

    private void ReportLocked(InapplicableIntent finding, object? producer)
    {
        _reports.Add(finding);
        _reportOrder[finding] = ++_lastReport;
        _reportedKeys.Add(finding.Key);
        if (!_producers.TryGetValue(finding.Key, out var producers))
        {
            producers = [];
            _producers.Add(finding.Key, producers);
        }
        // With a null producer this adds the force-owned marker; HashSet accepts null as a member.
        producers.Add(producer!);
        // Advanced even for a repeat report on the same key, so any parked batch that quoted this
        // key stops matching.
        AdvanceVersion(finding.Key);
    }

    // Wrapper paths have no natural third-party merge participant, so they read the force-owned direct
    // clear instead of threading a merge source through every wrapper executor.
    public void ReportCleanProduced(string element, string field, object producer)
    {
        lock (_gate)
        {
            var key = $"{element}.{field}";
            // Clears only when this producer was registered and was the last member. A key with no
            // producer set, or one still holding the null marker, stays uncleared. ReportClean
            // re-enters _gate, which C# permits on the same thread.
            if (_producers.TryGetValue(key, out var producers) && producers.Remove(producer) && producers.Count == 0)
                ReportClean(element, field);
        }
    }

    /// <summary>
    /// Detaches a source-owned route from configured fields without force-clearing the entire family. A genuine surrender
    /// passes through this first, so an unowned field must receive the natural clean; an owned field keeps its other producers.
    /// </summary>
    public void ForgetProducer(string element, IEnumerable<string> fields, object producer)
    {
        lock (_gate)
        {
            // A producer that owned the field is swapped for the null marker, so the field stays
            // owned but can no longer be cleared through ReportCleanProduced.
            foreach (var field in fields)
                if (_producers.TryGetValue($"{element}.{field}", out var producers) && producers.Remove(producer))
                    producers.Add(null!);
        }
    }

    /// <summary>
    /// A missing key starts at 0, so its first write stamps version 1.
    /// </summary>
    private void AdvanceVersion(string key) => _versions[key] = _versions.GetValueOrDefault(key) + 1;

    private void CommitClean(string key)
    {
        _clean.Add(key);
        // Ownership is dropped only when no refusal on the key was reported since the last drain;
        // otherwise its producers outlive the clean.
        AdvanceVersion(key);
        // WHY an unreported force-owned key may disappear but a reported refusal keeps producer ownership:
        // a force-cleared field has no refusal to retain, whereas a retained refusal must pass through
        // ErrorConditionMarker's forget path before that channel learns the recipe is satisfied.
        if (!_reportedKeys.Contains(key))
            _producers.Remove(key);
    }

    /// <summary>
    /// Buffers inside an element scope and publishes only at Commit. Direct producerless sinks remain
    /// atomic so CHECK and strict-operation callers still get one associated fact per write.
    /// </summary>
    public void ReportClean(string element, string field)
    {
        ArgumentException.ThrowIfNullOrEmpty(element);
        ArgumentException.ThrowIfNullOrEmpty(field);
        lock (_gate)
        {
            var key = $"{element}.{field}";
            // While a scope is open the clear is only buffered and advances no version.
            // ReportSuperseded does not pass through this buffer.
            if (_scope is not null) { _scope.Buffered.Add(key); return; }
            CommitClean(key);
        }
    }

    /// <summary>
    /// Retracts EVERY report this sink holds for the field and RE-AFFIRMS it -- one definitional act.
    /// WHY it lives on the sink and not as a named Drain argument: the sink owns what it has reported, so
    /// the atomic superseded (SETTLEMENT) spelling of ReportMergeSettledRetractions is
    /// this method -- the merged finding is retracted and the field is committed clean behind it.
    /// </summary>
    public void ReportSuperseded(string element, string field)
    {
        ArgumentException.ThrowIfNullOrEmpty(element);
        ArgumentException.ThrowIfNullOrEmpty(field);
        lock (_gate)
        {
            var key = $"{element}.{field}";
            // _reportOrder is keyed by reference, so its entries must be removed report by report
            // before RemoveAll drops them from the list.
            foreach (var report in _reports.Where(report => report.Key == key)) _reportOrder.Remove(report);
            _reports.RemoveAll(report => report.Key == key);
            _reportedKeys.Remove(key);
            _producers.Remove(key);
            // Unlike ReportClean, this commits at once even inside an open element scope.
            CommitClean(key);
        }
    }

    /// <summary>
    /// Reports newer than <paramref name="mark"/> (a ReportMark), oldest first -- WHY: the onward-routes
    /// retraction must retract exactly the reports THIS call produced and never a refusal that survived a
    /// timed-out predecessor's parked drain (one settled line per call; the successor of a timed-out call
    /// can never even learn the predecessor drained, let alone retract its own entries).
    /// </summary>
    public long ReportMark { get { lock (_gate) return _lastReport; } }

    public IReadOnlyList<InapplicableIntent> ReportsSince(long mark)
    {
        lock (_gate)
        {
            var since = new List<InapplicableIntent>();
            // Walks back from the newest report and stops at the first stamp at or below the mark.
            // Reports are appended with rising stamps, so everything before that point is older.
            // Stamps 5, 8, 9 with mark 7 return the 8 and 9 reports.
            for (var index = _reports.Count - 1; index >= 0 && _reportOrder.TryGetValue(_reports[index], out var order) && order > mark; index--)
                since.Add(_reports[index]);
            since.Reverse();
            return since;
        }
    }

    /// <summary>
    /// Removes exactly this ledger's concrete report objects without affecting an equal report produced by
    /// another source. WHY: onward routes own reports in the same sink and retract only their own membership.
    /// </summary>
    public void Retract(IReadOnlyCollection<InapplicableIntent> withdrawn)
    {
        ArgumentNullException.ThrowIfNull(withdrawn);
        lock (_gate)
        {
            var victims = new HashSet<InapplicableIntent>(withdrawn, ReferenceEqualityComparer.Instance);
            // Keys are collected before removal so the check below still knows which keys just
            // lost a report.
            var keys = _reports.Where(victims.Contains).Select(report => report.Key).ToList();
            _reports.RemoveAll(victims.Contains);
            foreach (var report in victims) _reportOrder.Remove(report);
            // WHY the key is freed only when nothing of it remains: another source's retained report proves
            // the key was never left clean.
            var held = new HashSet<string>(_reports.Select(report => report.Key), StringComparer.Ordinal);
            // A freed key also loses its producers, so ReportCleanProduced clears nothing for it
            // until a new report registers one.
            foreach (var key in keys.Where(key => !held.Contains(key))) { _reportedKeys.Remove(key); _producers.Remove(key); }
        }
    }

    /// <summary>
    /// Opens the ONLY window inside which <see cref="ReportClean"/> calls are held back rather than landing.
    /// Reports still land immediately -- losing a refusal is the exact bug this scope must never cause, and a
    /// fact that cannot land fails loudly and stays attributable.
    ///
    /// WHY buffer the cleans and COMMIT them at scope end, rather than discard them: a bind's inline clear
    /// must not publish a claim before the pass that verifies it has run. ElementMountAuthoring verifies FIRST
    /// and clears SECOND, and that ordering is what makes the buffered clear TRUE by the time it commits.
    /// So Commit publishes a claim that has just been earned.
    /// DELETING those deferred calls would also remove the placements' clear, which is the only thing that
    /// retracts a tray headed line once placement succeeds -- every later placement report would then keep a
    /// MERGE headed line alive that the author just made untrue.
    /// </summary>
    public ElementScope BeginElementScope()
    {
        lock (_gate)
        {
            // One scope per sink at a time; the previous scope must be disposed before the next
            // Begin.
            if (_scope is not null)
                throw new InvalidOperationException(
                    "an element scope is already open on this sink — the dispatcher opens exactly one per dispatched element, " +
                    "so a second Begin means two elements are claiming the same clears.");
            _scope = new ElementScope(this);
            return _scope;
        }
    }

    /// <summary>
    /// Dispose nulls this and Commit does not, so clears reported between Commit and Dispose are
    /// buffered and then dropped.
    /// </summary>
    private ElementScope? _scope;

    public InapplicableIntentBatch Drain()
    {
        lock (_gate)
        {
            // WHY restored findings fold in FIRST, clears win SECOND, and the dedupe runs LAST: this is the
            // sink's whole currency on resume. ONLY findings that survived their own call's Cleared settlement
            // reach the parked batch, a refusal and its superseding clear resolve by exact 2-token key, and
            // stale replay cannot erase a newer report.
            foreach (var batch in _restored)
            {
                // A restored finding or clear is kept only while its 2-token element.field key still carries
                // the version it was drained with (CurrentBatch); _clean remains the sole suppression channel,
                // because a clear is already ABSENCE and a cleared field holds no refusal left to describe.
                var current = CurrentBatch(batch);
                // Only the version-current part of each parked batch is folded in. A key written
                // again since its drain loses the parked entry, so stale replay never shadows a
                // newer report.
                _reports.AddRange(current.InapplicableIntents);
                _clean.AddRange(current.Cleared);
            }
            _restored.Clear();
            var inapplicable = new HashSet<string>(_reports.Select(r => r.Key), StringComparer.Ordinal);
            var all = _reports.ToList();
            // Any key with a refusal in this batch is dropped from Cleared, so a refusal outranks
            // a clear of the same field. Repeated clears collapse to one key.
            var cleared = _clean.Distinct(StringComparer.Ordinal).Where(key => !inapplicable.Contains(key)).ToList();
            // _versions and _lastReport stay intact; only the per-drain ledger resets.
            _reports.Clear(); _reportOrder.Clear(); _reportedKeys.Clear(); _clean.Clear(); _drainVersion++;
            // WHY the versions ride the batch: a parked batch must still know what SURVIVES in the
            // registry when its owner drains it (CurrentBatch). Stamping them HERE, inside Drain's
            // single statement, is what makes Versions non-null exactly when the batch came from a
            // ledger -- the two are one fact, so they cannot disagree.
            return new InapplicableIntentBatch(all, cleared)
            {
                Versions = inapplicable.Concat(cleared).Distinct(StringComparer.Ordinal)
                    .ToDictionary(key => key, key => _versions.GetValueOrDefault(key), StringComparer.Ordinal),
            };
        }
    }

    /// <summary>
    /// Folds <paramref name="batch"/> into what the next <see cref="Drain"/> returns, AHEAD of whatever a
    /// later call reports. This is what makes a parked report readable instead of misattributed.
    /// </summary>
    public void Restore(InapplicableIntentBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // Nothing is filtered here; the version check runs at the next Drain, against everything
        // written by then.
        lock (_gate) _restored.Add(batch);
    }

    /// <summary>
    /// The part of a parked batch whose version the registry still holds (its surrender
    /// still stands). A stamped batch is CROSS-CHECKED against the registry under the gate,
    /// version by version; an unstamped batch carries no ledger provenance and is taken
    /// verbatim. Values keep what they were produced with -- a superseded finding is dropped
    /// whole, never re-quoted under a different current value. The returned batch carries the
    /// original batch's versions unchanged.
    /// </summary>
    public InapplicableIntentBatch CurrentBatch(InapplicableIntentBatch batch)
    {
        // For a stamped batch an entry survives only while its key's version equals the stamped
        // one, and a key absent from Versions is dropped. "W1.Width" drained at 3 and then cleared
        // to 4 loses its parked refusal. An unstamped batch passes whole.
        lock (_gate)
            return new InapplicableIntentBatch(
                batch.InapplicableIntents.Where(finding => batch.Versions is null ||
                    (batch.Versions.TryGetValue(finding.Key, out var version) && version == _versions.GetValueOrDefault(finding.Key))).ToArray(),
                batch.Cleared.Where(key => batch.Versions is null ||
                    (batch.Versions.TryGetValue(key, out var version) && version == _versions.GetValueOrDefault(key))).ToArray())
                { Versions = batch.Versions };
    }

    /// <summary>Per-element clear buffer.</summary>
    public sealed class ElementScope : IDisposable
    {
        private readonly ListInapplicableIntentSink _sink;
        private bool _committed;

        internal List<string> Buffered { get; } = [];

        internal ElementScope(ListInapplicableIntentSink sink) => _sink = sink;

        /// <summary>
        /// Publishes the clears the bind's own verification established. Called once placement has actually
        /// succeeded -- i.e. once those clears are TRUE. A second call is a no-op.
        /// WHY it is never called on a path where a MERGE refusal stays live: those refusals are exactly
        /// what the bind-first / place-later flow depends on, and retracting them here wedged that flow.
        /// </summary>
        public void Commit()
        {
            lock (_sink._gate)
            {
                // A second Commit publishes nothing, including keys buffered after the first one.
                if (_committed) return;
                _committed = true;
                foreach (var key in Buffered)
                    _sink.CommitClean(key);
                Buffered.Clear();
            }
        }

        public void Dispose()
        {
            lock (_sink._gate)
            {
                // Anything still buffered here is a clear that never ran its verification -- it is dropped
                // rather than being published on the word of a bind that returned early.
                Buffered.Clear();
                // A repeated Dispose of an older scope, after a new scope has opened, leaves the
                // new one in place.
                if (ReferenceEquals(_sink._scope, this)) _sink._scope = null;
            }
        }
    }
}
