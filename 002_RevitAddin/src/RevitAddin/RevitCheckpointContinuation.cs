namespace RevitAddin;

using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

// What one slice of the checkpoint's full read replied: whether a slice ran, whether the read
// completed, and the reader's refusal if any. Completed is exactly what the reader returned.
internal readonly record struct CheckpointContinuationResult(
    bool Handled,
    bool Completed,
    string? Refusal = null);

internal sealed class RevitCheckpointContinuation(
    ForwardApplyCoordinator coordinator,
    RevitTrackedFieldReader reader,
    IClock clock,
    ILogger log)
{
    /// <summary>
    /// Carried between slices through the ref so the read resumes where it stopped. It is cleared
    /// whenever no slice runs, the read is interrupted or throws, or a save settles.
    /// </summary>
    private RevitAcceptedCheckpointCoordinator.PreparedRead? _prepared;

    internal bool OwesFullRead { get; private set; }

    // after a capture, what the checkpoint owes is the word of the last capture.
    internal void AcceptedCapture() => OwesFullRead = RevitAcceptedCheckpointCoordinator.LastCaptureOwesFullRead;

    // one slice, under the pass's deadline: between the snapshots it asks the deadline, not a
    // wall clock, so a reader that never reaches the check cannot run the sync past the budget.
    internal CheckpointContinuationResult Continue(
        Document document,
        bool unverified,
        CancellationToken token,
        PassDeadline deadline,
        Func<string?> hostGap,
        Func<bool> humanEditsUnread)
    {
        // Refreshed from the stored checkpoint on every call, including calls that then run no
        // slice.
        OwesFullRead = RevitAcceptedCheckpointCoordinator.StoredCheckpointOwes(
            document, out var checkpoint);
        // a slice runs only when the stored checkpoint owes a full read, the read is verified, the
        // coordinator has no pending work, nothing cancelled it, the host reports no gap, and the
        // latest snapshot does not already call for reacceptance of the accepted design
        if (!(OwesFullRead && !unverified && coordinator.PendingCount() <= 0 && !token.IsCancellationRequested && hostGap() is null
            && (checkpoint == null
                || coordinator.LatestSnapshot is not { } read
                || !CheckpointFullRead.ReacceptanceDue(
                    OwesFullRead, CheckpointFullRead.IsTheAcceptedDesign(checkpoint.Outcome, read)))))
        {
            // no slice runs, so the prepared read is dropped rather than resumed later
            _prepared = null;
            // Not handled, not completed, no refusal.
            return default;
        }
        bool completed;
        string? refusal = null;
        try
        {
            // The reader asks this closure, not the clock directly, whether the pass's budget is
            // spent.
            completed = RevitAcceptedCheckpointCoordinator.ContinueFullRead(
                document, coordinator, reader, humanEditsUnread, () => deadline.Expired(clock.Now), ref _prepared,
                out refusal);
        }
        catch (NativePassIncompleteException interrupted)
        {
            // an interrupted read starts over from a fresh prepared read
            _prepared = null;
            log.Information("[apply] checkpoint verification restarted: {Reason}", interrupted.Gap);
            // Handled but not completed, with no refusal; what is owed stays set, so a later slice
            // starts the read again.
            completed = false;
        }
        catch
        {
            // Any other failure also drops the prepared read, so a half-built read is never
            // resumed, and rethrows.
            _prepared = null;
            throw;
        }
        // Only a completed read clears the debt; a refusal alone leaves it owed.
        if (completed) OwesFullRead = false;
        return new(true, completed, refusal);
    }

    // after this file's own save lands: what is owed is read back from the saved checkpoint, and
    // a settled read drops the prepared read.
    internal bool AfterSave(Document document, bool neverSettles)
    {
        OwesFullRead = RevitAcceptedCheckpointCoordinator.StoredCheckpointOwes(document);
        var settled = CheckpointFullRead.SettleDueAfterSave(OwesFullRead, neverSettles);
        if (settled) _prepared = null;
        return settled;
    }

    // at the end of a sync: an accepted checkpoint takes the capture's word; otherwise whether the
    // full read settles now depends on what is owed, pending work, verification and the gap.
    internal bool EndSync(bool checkpointAccepted, bool unverified, PassExit passExit, Func<string?> hostGap)
    {
        // An accepted checkpoint never settles in the same call.
        if (checkpointAccepted)
        {
            AcceptedCapture();
            return false;
        }
        var hasPending = coordinator.PendingCount() > 0;
        // a pass that did not complete is named before any gap the host reports
        var gap = passExit != PassExit.Completed ? $"the pass ended {passExit}" : hostGap();
        var settle = CheckpointFullRead.SettleDueAtTheSyncsEnd(
            owes: OwesFullRead,
            workRemains: hasPending,
            neverSettles: unverified,
            passGap: gap);
        // Logged only when neither pending work nor an unverified read explains why it did not
        // settle.
        if (!settle && OwesFullRead && !hasPending && !unverified)
            log.Debug("[apply] the checkpoint still owes its full read at the end of the sync: {Gap}", gap);
        return settle;
    }
}
