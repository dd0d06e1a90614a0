/*
 * Builds the held-out intent reported when a change could only land by rebuilding an element and
 * the rebuild would lose native data a person keeps on it. Also defines the private types a
 * forward apply pass uses to plan and meter a batch. BatchBudget reads the pass's growing receipt
 * list incrementally, counting writes and noting whether anything changed. It ends a batch on
 * cancellation or lost authority, or, once something has changed, on the write cap, the deadline,
 * a coordinator yield, or a cost estimate for the next kind. Authority is rechecked under the
 * coordinator's gate against the latest proposal, the active document key and version, the home
 * document and the binding.
 */
using FluentValidation;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator : IPhaseSyncState
{
    public static InapplicableIntent RebuildWouldNotPreserveInapplicableIntent(
        string name, string kind, ReplacementRefusal cause)
    {
        // The phrase names what would be lost; an unrecognised cause throws rather than producing
        // a message that names nothing.
        var lost = PersonsWorkPhrase(cause);
        return new InapplicableIntent(
            name,
            HeldOutField,
            $"update {kind} '{name}'",
            "unchanged: rebuilding it would not keep native data of yours (held out until the next model change)",
            $"this change can only land by rebuilding {kind} '{name}', and a rebuild would lose {lost}, so FennoRa " +
            "wrote nothing; clear that from the element, or make the change in Revit, then make any design change to retry",
            "high",
            null,
            null,
            null);
    }

    /// <summary>
    /// Each phrase completes the sentence "a rebuild would lose ...", so a new ReplacementRefusal
    /// value needs a case here or building the intent throws ArgumentOutOfRangeException.
    /// </summary>
    private static string PersonsWorkPhrase(ReplacementRefusal cause) => cause switch
    {
        ReplacementRefusal.DependentData => "elements or data of yours that depend on it or on its parts",
        ReplacementRefusal.ViewOverrides => "view-specific graphic overrides on it or its parts",
        ReplacementRefusal.UnrestorableParameters =>
            "read-only parameter values or global parameter associations a new element cannot take",
        ReplacementRefusal.ForeignStorage => "data another add-in stored on it",
        ReplacementRefusal.Grouped => "its membership in a model group",
        ReplacementRefusal.Pinned => "its pin",
        _ => throw new ArgumentOutOfRangeException(nameof(cause), cause, "name what a person keeps on the element"),
    };

    /// <summary>
    /// Groups the snapshot and its generation, the document identity and version, and the token
    /// with the pending, pending-deletion and missing-existing element names a batch was planned
    /// from.
    /// </summary>
    private sealed record BatchEvidence(
        ModelSnapshot Snapshot,
        long SnapshotGeneration,
        string DocumentKey,
        long DocumentVersion,
        CancellationToken Token,
        IReadOnlySet<string> PendingNames,
        IReadOnlySet<string> PendingDeletionNames,
        IReadOnlyList<string> MissingExistingNames);

    private sealed class BatchBudget(
        int maxWrites,
        ModelSnapshot proposal,
        string documentKey,
        long documentVersion,
        IReadOnlySet<string> writeScope,
        bool amortizePreparation,
        bool yieldsToInput)
    {
        public IReadOnlySet<string> WriteScope { get; } = writeScope;
        /// <summary>
        /// With amortized preparation the batch does not yield between wall calls, and DeadlineNow
        /// measures against BatchWorkNow instead of the wall clock.
        /// </summary>
        public bool YieldsBetweenWallCalls => !amortizePreparation;
        /// <summary>Whether a receipt read so far changed something (or the guard state did).</summary>
        public bool Changed => _changed;
        public bool YieldsToInput => yieldsToInput;

        public TimeSpan DeadlineNow(ForwardApplyCoordinator coordinator)
        {
            if (!amortizePreparation) return coordinator._clock.Now;
            return coordinator.BatchWorkNow;
        }

        public bool MayRepair(
            ForwardApplyCoordinator coordinator,
            CancellationToken token)
        {
            // Repair needs only an uncancelled token and current authority; unlike Exhausted, it
            // ignores the write count and the deadline.
            return !token.IsCancellationRequested && HasAuthority(coordinator);
        }

        public bool Exhausted(
            ForwardApplyCoordinator coordinator,
            CancellationToken token,
            PassDeadline deadline,
            bool guardStateChanged,
            IReadOnlyList<AppliedElement> applied,
            string? nextKind)
        {
            if (token.IsCancellationRequested || !HasAuthority(coordinator)) return true;
            ReadReceipts(applied);
            _changed |= guardStateChanged;
            // A batch that has changed nothing is never cut short by the budget, so a run of
            // Unchanged receipts continues past the deadline or write cap.
            if (!_changed) return false;
            var now = DeadlineNow(coordinator);
            // For example, with maxWrites 3, three Created or Updated receipts end the batch;
            // otherwise the cost model decides whether nextKind can still start in the remaining
            // milliseconds.
            return _writes >= maxWrites || deadline.Expired(now) ||
                   coordinator.BatchYields(this) ||
                   (nextKind is not null &&
                    !coordinator._elementCost.ShouldStart(
                        nextKind, deadline.RemainingMilliseconds(now), hasChangedThisPass: true));
        }

        public int WritesLeft(IReadOnlyList<AppliedElement> applied)
        {
            ReadReceipts(applied);
            // Exhausted checks the cap only after commands join, so writes can exceed it; with
            // maxWrites 2 and 3 writes read this returns 0, not -1.
            return Math.Max(0, maxWrites - _writes);
        }

        private void ReadReceipts(IReadOnlyList<AppliedElement> applied)
        {
            // The pass appends one receipt per command as it joins. The batch owns the reader index
            // and write count, rather than each guard replaying the whole transaction receipt.
            while (_receiptsRead < applied.Count)
            {
                var receipt = applied[_receiptsRead++];
                _changed |= receipt.Op != ApplyOp.Unchanged;
                // HeldOut counts as a write, so held-out elements use up the write budget;
                // Unchanged and any other op count as none.
                _writes += receipt.Op is ApplyOp.Created or ApplyOp.Deleted or ApplyOp.Updated
                                       or ApplyOp.Recreated or ApplyOp.HeldOut ? 1 : 0;
            }
        }

        /// <summary>
        /// The read index persists across calls, so each call must pass the same list, only
        /// appended to, or receipts would be skipped or counted twice.
        /// </summary>
        private int _receiptsRead;
        private int _writes;
        private bool _changed;

        private bool HasAuthority(ForwardApplyCoordinator coordinator)
        {
            lock (coordinator._gate)
            {
                // All five checks run under _gate so they see one consistent coordinator state;
                // any single mismatch removes authority.
                return coordinator.IsLatestLocked(proposal) &&
                       documentKey == coordinator._activeDocumentKey &&
                       documentVersion == coordinator._batchDocumentVersion &&
                       !DocumentMismatch(coordinator._homeDocumentKey, documentKey) &&
                       BindingAccepts(coordinator._activeBinding, proposal.ProjectId);
            }
        }
    }

    private sealed record CoordinatedPlan(
        DesignCommands Design,
        long DocumentVersion,
        IReadOnlyDictionary<string, IElementCommand> Targets,
        IReadOnlyList<CoordinatedComponent> Components,
        CoordinatedTies Ties);

    /// <summary>
    /// Prior and StoodOn compare names ordinally, so names that differ only in case stay distinct.
    /// </summary>
    private sealed class CoordinatedComponent(IReadOnlySet<string> names)
    {
        internal IReadOnlySet<string> Names { get; } = names;
        internal List<IElementCommand> Creates { get; } = [];
        internal Dictionary<string, IElementCommand> Prior { get; } = new(StringComparer.Ordinal);
        internal List<(string Name, IElementCommand Command)> Updates { get; } = [];
        internal List<string> Deletes { get; } = [];
        internal HashSet<string> StoodOn { get; } = new(StringComparer.Ordinal);
    }

    private readonly record struct HeldRoot(
        string Name, string Kind, NativeRelation How, RootHoldCause Cause,
        HeldVia? Via = null);

    private readonly record struct HeldVia(string Name, string Kind);
}
