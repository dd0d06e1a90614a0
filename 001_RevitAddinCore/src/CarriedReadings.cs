namespace RevitAddin.Core;

/// <summary>
/// Readings one batch took, carried past its own closing drain so that a later batch
/// which reads the model can refresh and adopt them instead of taking them again.
/// Deliberately generic over what is carried: the readings mean nothing to this type,
/// and their refresh is the caller's, handed in as a callback.
/// </summary>
/// <typeparam name="TReadings">The readings type; a reference type, so "taken" is a
/// non-null reference.</typeparam>
public sealed class CarriedReadings<TReadings>
    where TReadings : class
{
    /// <summary>
    /// Readings kept past PassEnded, waiting for the next Adopt; Adopt always empties this slot.
    /// </summary>
    private TReadings? _carried;

    /// <summary>
    /// Readings a batch accepted and refreshed, with the revision they were handed
    /// over at; null otherwise.
    /// </summary>
    private (TReadings Readings, long Revision)? _handedOver;

    /// <summary>
    /// Set from an adoption until the end of the pass which adopted; only such a
    /// pass may hand readings on.
    /// </summary>
    private bool _passAdopting;

    /// <summary>
    /// Whether the carried readings were kept by an unverified batch whose changes a
    /// verified check would not have allowed.
    /// </summary>
    private bool _keptUnverified;

    public bool Holds => _carried is not null;

    /// <summary>
    /// Whether these exact readings were handed over at this revision.
    /// </summary>
    public bool IsOffered(TReadings readings, long revision) =>
        _handedOver is (var adopted, var answered) && ReferenceEquals(readings, adopted) && answered == revision;

    /// <summary>Why Adopt returned no readings, so they must be taken whole. Null when
    /// the carried readings were adopted.</summary>
    public string? WhyTakenWhole { get; private set; }

    /// <summary>
    /// The offering. Returns the carried readings, refreshed on the ids this model change
    /// reaches into, or null when nothing is carried or the change may have moved readings
    /// it does not name; <see cref="WhyTakenWhole"/> then says which. Readings kept by an
    /// unverified batch are never offered to a verified one.
    /// </summary>
    public TReadings? Adopt(
        IReadOnlySet<long>? changedSinceAcceptance,
        IReadOnlySet<long>? addedSinceAcceptance,
        bool byAPerson,
        Func<long, ChangedElementFacts?> factsOf,
        Action<TReadings, IReadOnlySet<long>> retake,
        bool unverified = false,
        IReadOnlySet<long>? removedWithoutPriorState = null)
    {
        ArgumentNullException.ThrowIfNull(factsOf);
        ArgumentNullException.ThrowIfNull(retake);
        // With nothing carried, or with a verified caller facing readings kept unverified, the
        // rule is never consulted.
        var ruleRetake = _carried is null || (!unverified && _keptUnverified)
            ? null
            : CarriedReadingsRule.RetakeFor(changedSinceAcceptance, addedSinceAcceptance,
                byAPerson, factsOf, unverified, removedWithoutPriorState);
        // Readings come back only when the rule named ids; an empty id set returns them
        // unrefreshed.
        var carried = ruleRetake?.Ids is { } ids ? RetakenIfAny(_carried, ids, retake) : null;
        // The reason is picked in order: adopted, nothing carried (earlier reason kept), refused
        // on trust, then the rule's own reason.
        WhyTakenWhole = carried is not null ? null
            : _carried is null ? _whyNotCarried
            : ruleRetake is null
                ? "the carried readings were kept under Chat only, which a verified batch never trusts"
                : ruleRetake.WhyWhole;
        // The unverified mark persists once set, and an unverified adoption gains it when a
        // verified check of the same change would refuse; it is cleared whenever nothing is
        // adopted.
        _keptUnverified = carried is not null &&
            (_keptUnverified
             || (unverified && CarriedReadingsRule.RetakeFor(changedSinceAcceptance, addedSinceAcceptance,
                 byAPerson, factsOf, unverified: false, removedWithoutPriorState).Ids is null));
        // The carry is consumed and an adopting pass opens even when null is returned, so this
        // pass's Accepted can still hand over fresh readings.
        _carried = null;
        _handedOver = null;
        _passAdopting = true;
        // Reset for the NEXT update: an interstitial Settled which arrives before
        // the next adopting answer must not be credited with this one's refusal.
        _whyNotCarried = "the batch before accepted no checkpoint, or its readings could not be offered";
        return carried;
    }

    /// <summary>
    /// What a batch accepted during an adopting pass: when work remains and its changes
    /// name everything they reach, the readings are refreshed on those ids and handed
    /// over at <paramref name="revision"/>; otherwise the reason is kept for the next offer.
    /// </summary>
    public void Accepted(
        TReadings readings,
        bool workRemains,
        IReadOnlySet<long>? changedByTheBatch,
        IReadOnlySet<long>? addedByTheBatch,
        Func<long, ChangedElementFacts?> factsOf,
        long revision,
        Action<TReadings, IReadOnlySet<long>> retake,
        bool unverified = false,
        IReadOnlySet<long>? removedWithoutPriorState = null)
    {
        ArgumentNullException.ThrowIfNull(factsOf);
        ArgumentNullException.ThrowIfNull(retake);
        // Cleared first, so an Accepted outside an adopting pass, or one refused below, leaves
        // nothing to carry; only the latest accepted readings of a pass can be handed over.
        _handedOver = null;
        if (!_passAdopting)
        {
            return;
        }
        var ruleRetake = workRemains && readings is not null
            ? CarriedReadingsRule.RetakeFor(changedByTheBatch, addedByTheBatch, byAPerson: false, factsOf,
                unverified, removedWithoutPriorState)
            : null;
        var ids = ruleRetake?.Ids;
        // The carry takes a batch only when its own accounting names what it changed -
        // see CarriedReadingsRule.
        if (ids is null)
        {
            _whyNotCarried =
                !workRemains ? "the batch before had no work left after it"
                : readings is null ? "the batch before took no readings"
                : $"the batch before: {ruleRetake!.WhyWhole}";
            return;
        }
        // Unlike Adopt, retake runs here even on an empty id set.
        retake(readings!, ids);
        _handedOver = (readings!, revision);
        _keptUnverified |= unverified
            && CarriedReadingsRule.RetakeFor(changedByTheBatch, addedByTheBatch, byAPerson: false, factsOf,
                unverified: false, removedWithoutPriorState).Ids is null;
    }

    /// <summary>Drops whatever is carried or handed over.</summary>
    public void Forget()
    {
        _carried = null;
        _handedOver = null;
        _whyNotCarried = "a standalone settle accepted a checkpoint no batch read for them";
    }

    /// <summary>
    /// Ends an adopting pass: readings handed over at this revision are carried to the
    /// next batch, anything else is dropped.
    /// </summary>
    public void PassEnded(long revision)
    {
        // Outside an adopting pass this does nothing, so a repeated call cannot drop readings
        // already carried.
        if (!_passAdopting)
        {
            return;
        }
        _passAdopting = false;
        // The revisions must match: handed over at 7 but ended at 8 means a change came in
        // between, and the readings are dropped.
        _carried = _handedOver is (var readings, var answered) && answered == revision
            ? readings
            : null;
        // A handoff made at another revision is not carried; say why.
        if (_carried is null && _handedOver is (_, var abandoned))
            _whyNotCarried = $"a change event came after the batch before reread its changes (revision {abandoned}, then {revision})";
        _handedOver = null;
    }

    /// <summary>
    /// Refreshes the readings on a non-null id set. An EMPTY one returns the readings
    /// unchanged.
    /// </summary>
    private static TReadings? RetakenIfAny(
        TReadings? readings, IReadOnlySet<long> ids, Action<TReadings, IReadOnlySet<long>> retake)
    {
        if (ids.Count > 0)
        {
            retake(readings!, ids);
        }
        return readings;
    }

    /// <summary>
    /// Stands until the first Adopt, Accepted, Forget or PassEnded writes a reason.
    /// </summary>
    private string _whyNotCarried = "no batch of this update accepted readings yet";

}
