namespace RevitAddin.Core;

/// <summary>
/// One drain pass's account of itself — what the pass is allowed to claim it did.
///
/// <para>The budget gate's <c>worked</c> argument used to be the count of elements named,
/// which conflated naming elements with causing work: a restore renamed every copy, so every
/// pass reported work and the gate saw uninterrupted progress. A rename, a stamped link, or a
/// case where nothing actually needed a transaction all set the same flag as a real throttled
/// write, which reset the kill-switch streak that then never fired on a pass that did nothing.
/// </para>
///
/// <para><see cref="HostWritten"/> separates the two questions the gate needs answered on the
/// same pass: did the host change, and did the one-apply-per-action insurance ration run out.
/// A pass can do both — worked, and be the pass that consumed the budget — and conflating them
/// is what kept handing another transaction to a host that could not apply it.</para>
///
/// <para><see cref="TransactionOpened"/> is broader than a successful write. A transaction that
/// opened and rolled back left the host untouched but still cost an apply from the budget.
/// <see cref="AlreadyCurrent"/> proves the host is right and a transaction would change
/// nothing, so it costs no budget.</para>
///
/// <para>The construction site that maps item statuses to results is in one place, so a
/// future drain can no longer invent a state of its own.</para>
/// </summary>
public readonly record struct ApplyAttempt
{
    /// <summary>
    /// Reason is kept as given. Only Rejected(reason) supplies one, and the lifted mappings pass
    /// none.
    /// </summary>
    public ApplyAttempt(AttemptResult result, bool hostWritten, bool transactionOpened, string? reason = null)
    {
        // HostWritten implies TransactionOpened, so ConsumesBudget is always true for a write.
        // default(ApplyAttempt) skips this check, but it still holds because both flags are false.
        if (hostWritten && !transactionOpened)
            throw new ArgumentException(
                "an attempt cannot have written the host without opening a transaction", nameof(hostWritten));

        Result = result;
        HostWritten = hostWritten;
        TransactionOpened = transactionOpened;
        Reason = reason;
    }

    /// <summary>
    /// No transaction, so no budget cost. FromDelete also returns this for an Applied delete that
    /// removed nothing and wrote nothing in place.
    /// </summary>
    public static ApplyAttempt AlreadyCurrent { get; } =
        new(AttemptResult.Ok, hostWritten: false, transactionOpened: false);

    /// <summary>
    /// Both flags are set, so a write always costs budget.
    /// </summary>
    public static ApplyAttempt Wrote { get; } =
        new(AttemptResult.Ok, hostWritten: true, transactionOpened: true);

    /// <summary>Nothing settled yet.</summary>
    public static ApplyAttempt NotYet { get; } =
        new(AttemptResult.NotYet, hostWritten: false, transactionOpened: false);

    /// <summary>A real apply that was rolled back — no write, but a transaction was opened.</summary>
    public static ApplyAttempt Rejected(string? reason = null) =>
        new(AttemptResult.Rejected, hostWritten: false, transactionOpened: true, reason);

    /// <summary>
    /// Failures and partial outcomes (NotOwned, Missing, WrongType, Recreate, NeedsInput) carry no
    /// transaction. Only Rejected and an update awaiting a boundary pay for one without writing.
    /// </summary>
    public AttemptResult Result { get; }
    public bool HostWritten { get; }
    /// <summary>
    /// This can be true while HostWritten is false: a rolled-back apply, or an update that awaits a
    /// boundary. Both cost budget although the host is unchanged.
    /// </summary>
    public bool TransactionOpened { get; }
    public string? Reason { get; }

    /// <summary>True exactly when a transaction was opened. The budget gate reads this.</summary>
    public bool ConsumesBudget => TransactionOpened;

    /// <summary>Lifted from a peer-update outcome — the one place these are mapped.</summary>
    public static ApplyAttempt FromUpdate(UpdateOutcome outcome) => outcome switch
    {
        UpdateOutcome.Applied       => Wrote,
        UpdateOutcome.Unchanged     => AlreadyCurrent,
        UpdateOutcome.Deferred      => NotYet,
        UpdateOutcome.Failed        => Rejected(),
        UpdateOutcome.NotOwned      => new(AttemptResult.NotOwned,   false, false),
        // Pinned and NotOwned carry the same contract — no mutation, no budget.
        UpdateOutcome.Pinned        => new(AttemptResult.NotOwned,   false, false),
        UpdateOutcome.AwaitsBoundary => new(AttemptResult.NotYet,    false, transactionOpened: true),
        UpdateOutcome.ElementMissing => new(AttemptResult.Missing,   false, false),
        UpdateOutcome.WrongElementType => new(AttemptResult.WrongType, false, false),
        UpdateOutcome.NeedsRecreate  => new(AttemptResult.Recreate,  false, false),
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome,
                 "unhandled UpdateOutcome — state its transaction cost here")
    };

    /// <summary>Lifted from a creation result — the one place these are mapped.</summary>
    public static ApplyAttempt FromCreate(CreateResult result) => result.Status switch
    {
        CreateStatus.Created                                       => Wrote,
        // A deferral that still needs the user's hand is not "not yet" — retrying it is
        // exactly the loop the gate exists to end.
        CreateStatus.Deferred when result.NeedsUserInput          => new(AttemptResult.NeedsInput, false, false),
        CreateStatus.Deferred                                     => NotYet,
        CreateStatus.Failed                                       => Rejected(),
        _ => throw new ArgumentOutOfRangeException(nameof(result), result.Status,
                 "unhandled CreateStatus — state its transaction cost here")
    };

    /// <summary>Lifted from a deletion outcome. Only a real move or write consumes budget.</summary>
    public static ApplyAttempt FromDelete(DeleteOutcome outcome) => outcome.Status switch
    {
        DeleteStatus.Applied when outcome.RemovedIds.Count > 0 || outcome.WroteInPlace
                                                                  => Wrote,
        DeleteStatus.Applied                                      => AlreadyCurrent,
        DeleteStatus.Deferred                                     => NotYet,
        DeleteStatus.Failed                                       => Rejected(),
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome.Status,
                 "unhandled DeleteStatus — state its transaction cost here")
    };
}
