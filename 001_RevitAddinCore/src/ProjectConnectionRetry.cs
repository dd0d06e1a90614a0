namespace RevitAddin.Core;

/// <summary>
/// The add-in's own recovery for a failed project-stamp write. A failed report takes three
/// attempts and no longer. After three, nothing here writes again, and the user is shown what
/// stayed pending until their next change or a sent request tries once more. The delay doubles
/// between attempts.
/// </summary>
public sealed record ProjectConnectionRetry(
    int FailedAttempts = 0,
    bool RetryInFlight = false,
    bool SessionReportAsked = false,
    NativeOperationHoldNotice? FailureNotice = null)
{
    /// <summary>The number of failed attempts after which no further retry is scheduled.</summary>
    public const int MaxFailedAttempts = 3;

    /// <summary>The delay before the first retry; each further attempt waits twice as long.</summary>
    public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(15);

    /// <summary>No attempt failed yet.</summary>
    public static ProjectConnectionRetry Fresh { get; } = new();

    /// <summary>Whether the maximum number of failed attempts has been reached.</summary>
    public bool GaveUp => FailedAttempts >= MaxFailedAttempts;

    /// <summary>The retry in flight has been serviced by its write coming through.</summary>
    public ProjectConnectionRetry Serviced() => this with { RetryInFlight = false };

    /// <summary>The outcome of one report attempt at writing the project stamp.</summary>
    /// <param name="stampLanded">
    /// Whether the write still changed the document. Then nothing further is scheduled here.
    /// </param>
    /// <param name="failure">The error the write failed with.</param>
    /// <returns>What the bridge must do next, and what the panel must say.</returns>
    public ProjectConnectionDecision AfterFailedReport(bool stampLanded, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // A write that changed the document despite the error counts as done: the state, attempt
        // count and notice stay as they were, and no notice is returned.
        if (stampLanded)
        {
            return new ProjectConnectionDecision(this, ProjectConnectionStep.Nothing, null, TimeSpan.Zero);
        }

        // The delay doubles from FirstRetryDelay. The first failure waits 15 s and the second
        // waits 30 s. The third failure reaches MaxFailedAttempts, so nothing is queued and the
        // delay is zero. The shift only runs while retrying, so its amount stays at 0 or 1.
        var attempts = FailedAttempts + 1;
        var retrying = attempts < MaxFailedAttempts;
        var delay = retrying
            ? TimeSpan.FromTicks(FirstRetryDelay.Ticks * (1 << (attempts - 1)))
            : TimeSpan.Zero;
        var notice = NativeOperationHoldNotice.ForFailure(
            NativeOperationHoldReason.ProjectConnectionPending, failure);
        // The seconds shown are the delay rounded to whole seconds, matching the delay returned to
        // the bridge.
        var outcome = retrying
            ? $"Lanlafen AI tries again in {delay.TotalSeconds:0} seconds."
            : "Lanlafen AI stopped retrying; your next change in Revit or a sent request tries again.";
        // The notice keeps its reason from ForFailure, but its Detail is replaced by the failure
        // message followed by the outcome sentence.
        var failureNotice = notice with
        {
            Detail = "The model's project stamp could not be written: " + failure.Message + " " + outcome,
        };

        // RetryInFlight is set only when a retry is queued, so held passes stay quiet until
        // Serviced clears it. After giving up it is false, and GaveUp blocks passes instead.
        return new ProjectConnectionDecision(
            this with
            {
                FailedAttempts = attempts,
                RetryInFlight = retrying,
                FailureNotice = failureNotice,
            },
            retrying ? ProjectConnectionStep.QueueRetry : ProjectConnectionStep.StopRetrying,
            failureNotice,
            delay);
    }

    /// <summary>
    /// The per-serial pass found the model with no project stamp while a request waited on one.
    /// </summary>
    /// <param name="reportAwaitsWriteAuthority">
    /// A project-context report exists and its write has not yet landed. Ask for one more pass
    /// after its queued attempt completes.
    /// </param>
    /// <param name="sessionKnown">A session has been reported for this model.</param>
    /// <returns>What to do next and the wording the panel's notice shows.</returns>
    public ProjectConnectionDecision OnHeldPass(bool reportAwaitsWriteAuthority, bool sessionKnown)
    {
        // A recorded failure's wording wins over the generic pending wording, so the panel keeps
        // explaining why the stamp is missing.
        var notice = FailureNotice ?? PendingNotice;

        // Once the retries have stopped or one is queued, passes only repeat the notice. They
        // never schedule a further write.
        if (GaveUp || RetryInFlight)
        {
            return new ProjectConnectionDecision(this, ProjectConnectionStep.Nothing, notice, TimeSpan.Zero);
        }

        // The state is left unchanged here, so every held pass requeues again while the report
        // still waits on its write.
        if (reportAwaitsWriteAuthority)
        {
            return new ProjectConnectionDecision(
                this,
                ProjectConnectionStep.RequeueAwaitingReport,
                notice,
                TimeSpan.Zero);
        }

        // Already asked once; repeating will not produce the missing stamp or session.
        if (SessionReportAsked)
        {
            return new ProjectConnectionDecision(
                this, ProjectConnectionStep.Nothing, FailureNotice ?? UnresolvedNotice, TimeSpan.Zero);
        }

        // Without a session there is nothing to report. The state is left as it is, so a later
        // pass that knows a session can still ask.
        if (!sessionKnown)
        {
            return new ProjectConnectionDecision(this, ProjectConnectionStep.Nothing, NoSessionNotice, TimeSpan.Zero);
        }

        // The session report is asked for at most once. SessionReportAsked stops later passes from
        // asking again, and RetryInFlight keeps them quiet until Serviced.
        return new ProjectConnectionDecision(
            this with { SessionReportAsked = true, RetryInFlight = true },
            ProjectConnectionStep.ReportSession,
            notice,
            TimeSpan.Zero);
    }

    /// <summary>No project stamp exists yet, but an attempt is pending.</summary>
    public static NativeOperationHoldNotice PendingNotice { get; } = new(
        NativeOperationHoldReason.ProjectConnectionPending,
        "The model has no Lanlafen AI project stamp yet, so no change could be accepted into it.");

    /// <summary>No session has been reported for the model.</summary>
    public static NativeOperationHoldNotice NoSessionNotice { get; } = new(
        NativeOperationHoldReason.ProjectConnectionPending,
        "No Lanlafen AI session has been reported for this model yet, so nothing can write its project "
            + "stamp. Sign in to Lanlafen AI in the pane to connect it.");

    /// <summary>
    /// The session report was already asked for and the model still has no project stamp, so a
    /// further pass cannot resolve the hold.
    /// </summary>
    public static NativeOperationHoldNotice UnresolvedNotice { get; } = new(
        NativeOperationHoldReason.ProjectConnectionPending,
        "Lanlafen AI asked for this model's project connection again and the model still has no project "
            + "stamp. Reopen the model, or sign in to Lanlafen AI again, to connect it.");
}
