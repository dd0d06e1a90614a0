namespace RevitAddin.Core;

/// <summary>
/// Pure lap accounting for the reopen reconcile's drain-driven single-flight
/// worker: which requested coverage a lap claims, when it completes or is
/// abandoned, and whether a continuation is still owed.
/// </summary>
public sealed class ReconcileLap
{
    /// <summary>
    /// True between claiming the one lap entitlement and its completion. Read and
    /// mutated on the Revit API thread only.
    /// </summary>
    public bool InFlight { get; private set; }

    /// <summary>
    /// The armed value claimed by the current or most recent lap; Completed credits exactly this
    /// value.
    /// </summary>
    long _covers;
    /// <summary>
    /// Starts at zero, so any positive request is owed until a lap covering it completes.
    /// </summary>
    long _completedThrough;
    /// <summary>
    /// Only one stalled value is remembered; marking a different armed value replaces it, and null
    /// means nothing is stalled.
    /// </summary>
    long? _stalledAtArmed;

    /// <summary>
    /// Marks the armed value as a step that made no progress, so that
    /// <see cref="Coming"/> returns false for it instead of keeping the worker's
    /// loop condition true forever against a backlog that does not drain.
    /// </summary>
    public void MarkStalled(long armed) => _stalledAtArmed = armed;

    /// <summary>
    /// Marks the armed value stalled when a drain attempt that was not canceled
    /// left a non-empty backlog that did not shrink.
    /// </summary>
    public void DrainedWithoutALap(
        int backlogBefore,
        int backlogAfter,
        long armed,
        bool canceled)
    {
        // Only a non-empty backlog that stayed the same size or grew counts as a stall. For
        // example, 5 then 5 marks it stalled, while 5 then 3, 5 then 0, or any canceled attempt
        // does not.
        if (canceled || backlogAfter <= 0 || backlogAfter < backlogBefore)
        {
            return;
        }

        MarkStalled(armed);
    }

    /// <summary>
    /// Clears the stalled mark, letting a still-owed entitlement re-enter the
    /// coalesce on the next publish.
    /// </summary>
    public void ClearStalled() => _stalledAtArmed = null;

    /// <summary>
    /// True while an owed entitlement or a captured backlog makes a new step the
    /// one that should run, unless the armed value was marked stalled.
    /// </summary>
    public bool Coming(long requested, long armed, int capturedBacklog) =>
        (Owed(requested) || capturedBacklog > 0)
            && _stalledAtArmed != armed;

    /// <summary>Whether requested lap coverage remains unfinished.</summary>
    public bool Owed(long requested) => requested > _completedThrough;

    /// <summary>
    /// Claims the one lap for coverage through <paramref name="armed"/>. Joining a
    /// live entitlement is legal only when that armed coverage already contains
    /// every request; a newer request owns a continuation and releases only after
    /// the current lap finishes.
    /// </summary>
    public bool BeginStep(long armed)
    {
        // A running lap that already covers this armed value absorbs it. A higher armed value
        // re-claims while in flight and raises _covers, so completion credits the newer request.
        if (InFlight && armed <= _covers)
        {
            return false;
        }
        InFlight = true;
        _covers = armed;

        return true;
    }

    /// <summary>Completes the entitlement owned by the current worker.</summary>
    public void Completed()
    {
        // Max keeps completed coverage from moving backwards. Abandoned skips this step, so a
        // request that was aborted stays owed.
        _completedThrough = Math.Max(_completedThrough, _covers);
        InFlight = false;
    }

    /// <summary>Releases the lap after an aborted worker finished unwinding.</summary>
    public void Abandoned() => InFlight = false;
}
