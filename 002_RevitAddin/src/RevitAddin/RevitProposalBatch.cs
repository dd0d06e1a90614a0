/*
 * Applies a proposed model snapshot to a Revit document through the forward-apply coordinator and
 * records the timing of each phase. The sidecar reading and audit clocks are read before the
 * apply, so the write phase is charged only with time spent during this batch. If the apply
 * started, was not cancelled, has a document and is not limited to a write selection, deletions
 * are then settled and added to the applied list.
 */
using System;
using System.Collections.Generic;
using RevitAddin.Core;
using RevitAddin.Core.Wire;

namespace RevitAddin;

internal sealed class RevitProposalBatch
{
    private readonly ForwardApplyCoordinator _coordinator;
    private readonly AcceptedBatchCost _cost;
    private readonly PassPhaseTimes _phases;

    public RevitProposalBatch(
        ForwardApplyCoordinator coordinator,
        AcceptedBatchCost cost,
        PassPhaseTimes phases)
    {
        _coordinator = coordinator;
        _cost = cost;
        _phases = phases;
    }

    internal bool Apply(
        ModelSnapshot proposal,
        System.Threading.CancellationToken token,
        Autodesk.Revit.DB.Document document,
        string documentKey,
        UpdatePaceProfile pace,
        bool pinWorkPending,
        out IReadOnlyList<AppliedElement> applied,
        out TimeSpan preparationBeforeWriting,
        IReadOnlySet<string> writeSelection = null)
    {
        // Taken before the apply so that the differences recorded at the "write" mark hold only
        // this batch's authored-reading and audit time.
        var beforeSidecar = RevitDocumentWriteGuard.AuthoredReadingsElapsed(document);
        var beforeWriteAudit = RevitDocumentWriteGuard.AuditCost.Elapsed;
        var observedScope = _cost.ObserveScope(documentKey, pace.Unverified);
        _phases.Mark("write.prepare");
        // The phase total right after the prepare mark is both returned to the caller and passed
        // to the coordinator.
        preparationBeforeWriting = _phases.Total;
        // The coordinator is told only whether a document exists, and it gets the batch limit that
        // the cost tracker derives from the current pace.
        var applyStarted = _coordinator.TryApplyBatch(
            proposal,
            token,
            document is not null,
            _cost.LimitNextBatch(pace),
            observedScope,
            out applied,
            pinWorkPending,
            writeSelection,
            preparationBeforeWriting);
        var afterSidecar = RevitDocumentWriteGuard.AuthoredReadingsElapsed(document);
        _phases.Mark("write", new[]
        {
            ("authoredReadings", afterSidecar - beforeSidecar),
            ("write.audit", RevitDocumentWriteGuard.AuditCost.Elapsed - beforeWriteAudit)
        });
        // A cancelled run, a missing document or a write limited to a selection skips deletion
        // settling, so applied stays exactly as the coordinator returned it.
        if (applyStarted
            && !token.IsCancellationRequested
            && document is not null
            && writeSelection is null)
        {
            var settledDeletions = RevitAcceptedCheckpointCoordinator.SettleBatchDeletions(
                document,
                proposal,
                _coordinator);
            // Builds a new list with the coordinator's entries first and the settled deletions
            // after them.
            applied = [.. applied, .. settledDeletions];
        }
        return applyStarted;
    }
}
