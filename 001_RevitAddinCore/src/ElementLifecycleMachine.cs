using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// These are pure lookup tables over ElementState and AttemptResult. Every switch ends in an
/// ArgumentOutOfRangeException arm, so a value no arm lists fails at the call instead of falling
/// into a default policy.
/// </summary>
public static class ElementLifecycleMachine
{
    /// <summary>
    /// A DEVIATION holds the element's floor until a new design changes
    /// the cause (and, for Vetoed, a person also unpins). Only
    /// <see cref="ElementState.Applied"/> is healthy.
    /// </summary>
    public static bool IsDeviation(ElementState state) => state switch
    {
        ElementState.Pending => false,
        ElementState.Applied => false,
        ElementState.Refused => true,
        ElementState.Unsatisfiable => true,
        ElementState.Blocked => true,
        ElementState.Vetoed => true,
        ElementState.Corrupt => true,
        _ => throw new ArgumentOutOfRangeException(
            nameof(state), state,
            "unhandled ElementState — say whether it is stored"),
    };

    /// <summary>
    /// Whether another pass can still change the element. The terminal
    /// kinds wait for a condition that WE create — a fresh snapshot
    /// (Refused, Unsatisfiable, Corrupt, Vetoed) or the feed
    /// (Refused, Blocked).
    ///
    /// <para>
    /// Defined PER STATE, so the next retry policy is a compile error
    /// rather than a silent inheritance of "set is terminal".
    /// </para>
    /// </summary>
    public static bool IsActionable(ElementState state)
        => Retry(state) == RetryWhen.NextPass;

    /// <summary>The retry condition of each state, as data.</summary>
    public static RetryWhen Retry(ElementState state) => state switch
    {
        ElementState.Pending => RetryWhen.NextPass,
        ElementState.Applied => RetryWhen.NextPass,
        ElementState.Refused => RetryWhen.NewSnapshot,
        ElementState.Unsatisfiable => RetryWhen.NewSnapshot,
        ElementState.Vetoed => RetryWhen.NewSnapshot,
        ElementState.Corrupt => RetryWhen.NewSnapshot,
        ElementState.Blocked => RetryWhen.FamilyLoadOrNewSnapshot,
        _ => throw new ArgumentOutOfRangeException(
            nameof(state), state,
            "unhandled ElementState — wire its retry policy"),
    };

    /// <summary>
    /// Whether a family LOAD revives this state, on ONLY whichever
    /// eligible dependency event arrives first, without a new
    /// design: Blocked. Any other event first (a new design, a
    /// checkpoint change, a worker replacement) replaces it.
    /// </summary>
    public static bool RevivedByFamilyLoad(ElementState state)
        => Retry(state) == RetryWhen.FamilyLoadOrNewSnapshot;

    /// <summary>
    /// Whether unpinning revives this state: Vetoed only.
    /// Pinning is a veto, not missing input.
    /// </summary>
    public static bool RevivedByNativeUnpin(ElementState state)
        => state == ElementState.Vetoed;

    /// <summary>
    /// Whether this state PRODUCES a held-out-field finding when it
    /// forms: Refused, Unsatisfiable, Vetoed, Corrupt, or Blocked — the one
    /// table a finding swap and the silence-guard are read
    /// through, so a state enters the dedup swap and the guard
    /// together or not at all. The set is LITERAL (not derived from
    /// <see cref="IsActionable"/>) — Blocked makes the swap only, NOT the
    /// guard (Decisions.md "Held-out-field findings"; the shared
    /// swap/guard table decision).
    /// <para>
    /// Defined PER STATE: the next state is a compile error until
    /// its finding policy is stated.
    /// </para>
    /// </summary>
    public static bool CarriesHeldOutFieldFinding(ElementState state)
        => state switch
        {
            ElementState.Refused => true,
            ElementState.Unsatisfiable => true,
            ElementState.Vetoed => true,
            ElementState.Corrupt => true,
            ElementState.Blocked => true,
            ElementState.Pending => false,
            ElementState.Applied => false,
            _ => throw new ArgumentOutOfRangeException(
                nameof(state), state,
                "unhandled ElementState — wire its finding policy"),
        };

    /// <summary>
    /// The next state and the quota charge for one element's apply
    /// outcome. Only provably-wasted Revit work (a rejected value, a
    /// stalled anchor — a retried build that finished nothing)
    /// charges the 3-per-48h budget; breakage is a checked-in
    /// catalogue defect handled in the payload.
    /// <para>
    /// <see cref="AttemptResult.Missing"/> and
    /// <see cref="AttemptResult.Recreate"/> leave the state unchanged: the
    /// model still owns an element with this identity, so the
    /// caller marks the element for rebuild and leaves its
    /// deviation untouched.
    /// </para>
    /// </summary>
    public static LifecycleTransition Next(
        ElementState current, ApplyAttempt attempt)
    {
        // The charge is read from the attempt and passed through unchanged on every branch. This
        // method decides only the state, the entering flag and the report.
        bool charge = attempt.ConsumesBudget;
        // Ok, NotYet, Missing and Recreate build the transition directly with entering false, so
        // none of them records a report, not even Ok moving from Refused to Applied. Only the five
        // deviation results go through Enter.
        return attempt.Result switch
        {
            // Success has no deviation reason and no charge — enter the
            // healthy state through the same single write the failure
            // states use.
            AttemptResult.Ok => new LifecycleTransition(
                ElementState.Applied, charge, false, LifecycleReport.None),

            // No work happened; the state stays exactly as it is and nothing
            // is charged.
            AttemptResult.NotYet => new LifecycleTransition(
                current, charge, false, LifecycleReport.None),

            AttemptResult.NeedsInput =>
                // Recreating against a free creation default would ship a
                // volume nobody chose; the finding names the field, and
                // another design retries.
                Enter(current, ElementState.Blocked, charge, LifecycleReport.None),

            // Vetoed is EXTERNAL: the owner refusing the write. Refused is
            // FEED: the addin naming a value before edit.
            AttemptResult.NotOwned =>
                Enter(current, ElementState.Vetoed, charge, LifecycleReport.NotOwned),

            AttemptResult.WrongType =>
                // Replacing would erase identity and every element hosted
                // on the wrong kind. A reroute is a new BuiltIn binding —
                // one catalogue edit, one bump.
                Enter(current, ElementState.Corrupt, charge, LifecycleReport.None),

            // THE ONE RECORDED VALUE: recorded → materialized. A later
            // recorded value for the same field supersedes the recorded
            // surface; the promised consequence does not change. Recorded
            // values are accepted unconditionally here — there is no
            // catalogue for the addin to reject against (built deliberately
            // without RelatedCategory / Constraints); a recorded value the
            // model cannot hold arrives as Refused, the model's verdict.
            AttemptResult.Rejected =>
                Enter(current, ElementState.Refused, charge, LifecycleReport.Refused),

            // The orchestrator removes the old owner and builds once.
            // Paying the quota here would punish the engine for keeping
            // Revit honest.
            AttemptResult.Missing => new LifecycleTransition(
                current, charge, false, LifecycleReport.None),

            AttemptResult.Recreate => new LifecycleTransition(
                current, charge, false, LifecycleReport.None),

            _ => throw new ArgumentOutOfRangeException(
                nameof(attempt), attempt.Result,
                "unhandled AttemptResult — wire its lifecycle transition"),
        };
    }

    /// <summary>The single transition write: the next state, the charge,
    /// and whether that is an ENTERING (so the deviation reason is
    /// recorded once — the first failure names the problem; later
    /// passes only advance the quota).</summary>
    private static LifecycleTransition Enter(
        ElementState current, ElementState next,
        bool charge, LifecycleReport report)
    {
        // Entering means a change of state, not a change of result. Example: Rejected from Applied
        // gives Refused with entering true and report Refused. A second Rejected from Refused
        // gives entering false and report None, while the charge still applies.
        bool entering = current != next;
        // The report is dropped on repeat passes, so the deviation reason is stated once, by the
        // first failure.
        return new(next, charge, entering,
            entering ? report : LifecycleReport.None);
    }

    /// <summary>
    /// External batch-envelope transition: from <b>any non-deviation</b>
    /// state into a DEVIATION, with <b>no</b> quota charge.
    /// <para>
    /// The host-fallback deadline and selective cleanup hold an unresolved
    /// element's floor without spending the recreate budget (§5.10). This
    /// is deliberately NOT <see cref="Next"/> (no attempt result to charge)
    /// and NOT a healthy <c>Applied</c> entry. Do not use for normal apply
    /// outcomes.
    /// </para>
    /// </summary>
    public static LifecycleTransition EnterDeviation(
        ElementState current, ElementState next)
    {
        // IsDeviation throws for an unlisted state before this check runs, so only Pending and
        // Applied reach the throw below.
        if (!IsDeviation(next))
        {
            // Healthy states are refused here, so this path can never move an element into Applied
            // or Pending.
            throw new ArgumentOutOfRangeException(
                nameof(next), next,
                "EnterDeviation may only enter a DEVIATION; healthy states are derived, never set");
        }

        // The charge is forced false whatever the state. When current already equals next,
        // entering is false and the result carries no report.
        return Enter(current, next, charge: false,
            LifecycleReport.None);
    }
}
