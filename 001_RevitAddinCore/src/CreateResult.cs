namespace RevitAddin.Core;

/// <summary>
/// The outcome of one create in an apply round.
/// </summary>
/// <param name="AdoptedExisting">A creator adopted an existing element rather than creating.</param>
/// <param name="RefusedByPreservation">Creation refused at a preservation tripwire.
/// <see cref="Status"/> is <see cref="CreateStatus.Failed"/> and an attempt was already consumed.
/// Left unset it defaults to false. The factory <see cref="PreservationRefusedWith"/> is the
/// sanctioned way to announce a refusal.</param>
/// <param name="HeldForDoorOperation">Placement deferred because no resolvable door-operation
/// symbol exists — <see cref="Status"/> is <see cref="CreateStatus.Deferred"/> and
/// <see cref="NeedsUserInput"/> is set. The hold names the symbols and their labels.</param>
/// <param name="CommittedDerivedRailNames">Derived railings this placement committed, so the
/// round can report them. Null for every other placement.</param>
public readonly record struct CreateResult(
    CreateStatus Status,
    long ElementId,
    bool MissingLoadableFamily = false,
    bool NeedsUserInput = false,
    bool NeedsAuthoredValue = false,
    string? UniqueId = null,
    OpeningSymbolSelection.DoorHold? HeldForDoorOperation = null,
    IReadOnlyList<string>? CommittedDerivedRailNames = null,
    bool AdoptedExisting = false,
    bool RefusedByPreservation = false,
    /// <summary>The intent that decided this create's result. <see cref="PreservationRefusedWith"/>
    /// and <see cref="HeldOutWith"/> are the two sanctioned places to put one there.</summary>
    InapplicableIntent? HeldOutFinding = null,
    /// <summary>The create committed a host transaction that left its element open.</summary>
    bool AwaitsBoundary = false,
    /// <summary>Which fields this result held. Default is none, so an instance that sets
    /// nothing reports none.</summary>
    HeldFields Held = HeldFields.None,
    /// <summary>Whether the created placement monitors a link element. Null for every result
    /// that does not say.</summary>
    bool? MonitorsLinkElement = null)
{
    /// <summary>
    /// Every non-created result carries ElementId 0. A plain deferral with no flags lifts to NotYet
    /// and is retried.
    /// </summary>
    public static CreateResult Deferred { get; } = new(CreateStatus.Deferred, 0);
    /// <summary>
    /// A missing family also sets NeedsUserInput, so FromCreate lifts it to NeedsInput instead of
    /// NotYet.
    /// </summary>
    public static CreateResult DeferredMissingFamily { get; } = new(CreateStatus.Deferred, 0, MissingLoadableFamily: true, NeedsUserInput: true);
    public static CreateResult DeferredNeedsUserInput { get; } = new(CreateStatus.Deferred, 0, NeedsUserInput: true);
    /// <summary>
    /// An authored-value deferral also needs the user, so it is never retried as NotYet.
    /// </summary>
    public static CreateResult DeferredNeedsAuthoredValue { get; } = new(CreateStatus.Deferred, 0, NeedsUserInput: true, NeedsAuthoredValue: true);
    public static CreateResult Failed { get; } = new(CreateStatus.Failed, 0);

    /// <summary>
    /// This is the only factory with Created status, and the only one that can carry a UniqueId.
    /// </summary>
    public static CreateResult Ok(long elementId, string? uniqueId = null) =>
        new(CreateStatus.Created, elementId, UniqueId: uniqueId);

    // Deferred exclusively because no resolvable door-operation symbol exists.
    //
    // `hold` is the evidence itself: the symbols and their labels.
    public static CreateResult DeferredNoMatchingDoorOperation(OpeningSymbolSelection.DoorHold hold) =>
        new(CreateStatus.Deferred, 0, NeedsUserInput: true,
            HeldForDoorOperation: hold ?? throw new ArgumentNullException(nameof(hold)));

    /// <summary>The create was refused at a preservation tripwire; the refusal is reported
    /// under the create field.</summary>
    public static CreateResult PreservationRefusedWith(InapplicableIntent refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        // The with-expression leaves the caller's refusal as it was. The copy always reports under
        // "create", whatever field it named. A Failed status lifts to Rejected, which consumes
        // budget.
        return new(CreateStatus.Failed, 0, RefusedByPreservation: true,
            HeldOutFinding: refusal with { Field = "create" });
    }

    /// <summary>The create is held out, not refused, so this does not set
    /// <see cref="RefusedByPreservation"/>.</summary>
    public static CreateResult HeldOutWith(InapplicableIntent finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        // Unlike a preservation refusal, a held-out finding is not rewritten to "create". It must
        // already name that field, compared ordinally.
        if (finding.Field != "create")
            throw new ArgumentException(
                $"A held-out create reports under 'create', not '{finding.Field}'.",
                nameof(finding));

        // The status is Failed without RefusedByPreservation. FromCreate still lifts it to
        // Rejected and charges the budget.
        return new(CreateStatus.Failed, 0, HeldOutFinding: finding);
    }
}
