namespace RevitAddin.Core;

/// <summary>
/// The forward pass's after-action accounting, carved out of the add-in because everything
/// here decides <i>what an operator is told</i> and so is as much safety machinery as the
/// apply itself — and as such belongs in a court that runs without Revit. The line names its
/// own grader (see <c>sync/forward-apply-report-grader.py</c>): each <c>{Field}</c> slot is
/// checked to be an exact <c>DiagnosticsLine</c> appendix key, so an operator line no court
/// reads cannot be written quietly.
/// </summary>
public static class ForwardApplyReport
{
    /// <summary>The clean close's line. Deliberate duplication with the grader, which reads it back.</summary>
    public const string ExecuteLineTemplate =
        "[apply] Execute: applied={Count} elapsedMs={Elapsed:F1} pendingAfter={Pending} pendingCount={PendingCount} blockedCount={BlockedCount} outcomes={Outcomes} changed={Changed} noNetChangePasses={Strikes} quiescent={Quiescent}";

    /// <summary>
    /// How many of these outcomes <i>wrote a native element</i> — what the line's New/Modified/
    /// Constrained summaries stand for. <c>Reposition</c>/<c>Constrain</c>/<c>Reconstrain</c> do
    /// their own writing in the positioning pre-pass, and a pending <c>Construct</c> is the one
    /// place the engine withholds the write (shadow awaiting promotion, IMP-028 D2b.3).
    /// </summary>
    public static int NativeWriteCount(System.Collections.Generic.IEnumerable<AppliedElement> outcomes) =>
        System.Linq.Enumerable.Count(outcomes, element => element.Op
            is ApplyOp.Created or ApplyOp.Updated or ApplyOp.Recreated);

    /// <summary>
    /// The Heartbeat/AfterAction body when the document closes with intents still queued — two
    /// wordings for one truth: a session that <i>finished</i> and left accepted intents behind
    /// (the <c>reuse/close</c> deficit, pinned by <c>FennoRaCloseRescanOwesAStaleAcceptedAction</c>),
    /// and a session whose <i>document</i> died under it. Null when nothing was owed — the only
    /// honest condition for <c>QueuedIntentsAbandoned</c>, which exists precisely for the
    /// silent loss (2026-05-02 incident: an accepted <c>TypeChange</c> stranded in SQLite while
    /// apply badges stayed green).
    /// </summary>
    public static string? AbandonedBacklogLine(int queuedIntents, string how) =>
        queuedIntents <= 0
            ? null
            : $"{queuedIntents} intent(s) still queued when the session document was {how}";
}
