namespace RevitAddin.Core;

/// <summary>
/// Outcome of one guarded replacement.
/// </summary>
public sealed record ReplacementResult(ReplaceRefusal Refusal,
    CreateResult Creation,
    IReadOnlyCollection<long> RemovedIds,
    IReadOnlyList<long> UnexpectedRemovals)
{
    public string? StandInMissing
    {
        get;
        init;
    }

    /// <summary>Survivor constructed; carries the ids of the removed
    /// elements.</summary>
    public static ReplacementResult Replaced(CreateResult creation,
        IReadOnlyCollection<long> removedIds)
        => new(ReplaceRefusal.None, creation, removedIds, []);

    /// <summary>
    /// Keeps the caller's creation result as it is, unlike Refused, which substitutes Failed; no
    /// ids are reported as removed.
    /// </summary>
    public static ReplacementResult CreateDidNotLand(CreateResult creation)
        => new(ReplaceRefusal.CreateDidNotLand, creation, [], []);

    /// <summary>Elements were removed unexpectedly; the unexpected ids
    /// travel with the failed result.
    /// </summary>
    public static ReplacementResult RemovedUnexpectedly(
        IReadOnlyList<long> unexpectedIds) => new(ReplaceRefusal.UnexpectedRemoval,
        CreateResult.Failed, [], unexpectedIds);

    /// <summary>Why an unpreserved replacement failed.</summary>
    public ReplacementRefusal PreservationCause
    {
        // Holds the enum's default value unless set with a with-expression, as NotPreserved does.
        get;
        init;
    }

    /// <summary>Detail for hosts and the UI.</summary>
    public string? HostReason
    {
        // Null unless set at construction.
        get;
        init;
    }

    /// <summary><see langword="true"/> when Revit itself refused the
    /// replacement.</summary>
    public bool RevitRefused
    {
        // False unless set at construction.
        get;
        init;
    }

    /// <summary>A preservation refusal; the cause rides in
    /// <see cref="PreservationCause"/>.</summary>
    public static ReplacementResult NotPreserved(ReplacementRefusal cause)
        => Refused(ReplaceRefusal.Preservation) with { PreservationCause = cause };

    /// <summary>Single mapping from <see cref="ReplaceRefusal"/> to the applier
    /// result: a deferred refusal defers the creation, any other fails it.
    /// </summary>
    public static ReplacementResult Refused(ReplaceRefusal refusal)
        => new(refusal, refusal == ReplaceRefusal.Deferred
            ? CreateResult.Deferred
            : CreateResult.Failed, [], []);
}
