namespace RevitAddin.Core;

/// <summary>What the native drawing is doing right now, as seen by the bridge.</summary>
public sealed record NativeDrawingActivity(
    NativeDrawingPublication CurrentPublication,
    bool Busy,
    bool Held,
    bool HumanEditsUnread);

/// <summary>
/// The observed facts about one changed native object, from which its disposition is decided.
/// </summary>
public sealed record NativeEffectFacts(
    bool AddedByOperation,
    bool Exists,
    NativeObjectKind Kind,
    bool HasCategory,
    bool HasOwnerView,
    bool HasType,
    bool HasStorage,
    bool HasWritableParameter,
    bool HostsNothing = false,
    bool UnchangedSinceOperationStart = false,
    bool? AuthoredStateReadsAsBefore = null)
{
    /// <summary>True when nothing about the object can be authored by a caller.</summary>
    public bool HasNoAuthorableSurface
        => Kind == NativeObjectKind.UnlistedFamilyType
            || Kind == default
            && !HasCategory
            && !HasOwnerView
            && !HasType
            && !HasStorage
            && !HasWritableParameter;

    /// <summary>True when the object is state Revit maintains on its own.</summary>
    public bool IsRevitsBookkeeping
        => HasNoAuthorableSurface || Kind == NativeObjectKind.AutomaticSketchDimension;

    /// <summary>The facts of an object no longer in the document: nothing of it can be read.</summary>
    public static NativeEffectFacts Absent(bool addedByOperation)
        => new(addedByOperation, Exists: false, default, false, false, false, false, false);
}

/// <summary>
/// The per-element judgement of one changed native object, decided from its observed facts.
/// What is neither operation support nor Revit's own bookkeeping requires a contract.
/// </summary>
public static class NativeEffectDisposition
{
    /// <summary>
    /// True when a deletion is Revit's own bookkeeping rather than something the pass recorded:
    /// the pass did not record it, and it was either not collectable at pass entry or existed
    /// then as Revit's own bookkeeping.
    /// </summary>
    /// <param name="factsAtPassEntry">What the object looked like when the pass began.</param>
    public static bool IsRevitsOwnDeletion(
        bool collectableAtPassEntry,
        bool recordedByThePass,
        NativeEffectFacts? factsAtPassEntry = null)
        => !recordedByThePass
            && (!collectableAtPassEntry
                || factsAtPassEntry is { Exists: true } facts
                && facts.IsRevitsBookkeeping);

    /// <summary>
    /// Splits the ids deleted after the write but not before it into Revit's own deletions and
    /// the rest, both in ascending id order.
    /// </summary>
    public static (IReadOnlyList<long> RevitsOwn, IReadOnlyList<long> Remaining) PartitionRevitsOwnDeletions(
        IEnumerable<long> deletedBefore,
        IEnumerable<long> deletedAfter,
        Func<long, bool> collectableAtPassEntry,
        Func<long, bool> recordedByThePass,
        Func<long, NativeEffectFacts>? factsBeforeTheWrite = null)
    {
        // Ids already deleted before the write are not attributed to it.
        var before = new HashSet<long>(deletedBefore);
        // Duplicate ids count once, and the ascending order carries into both results.
        var newlyDeleted = deletedAfter
            .Where(id => !before.Contains(id))
            .Distinct()
            .Order()
            .ToArray();
        // Without factsBeforeTheWrite every facts lookup is null, so only ids that were neither
        // collectable at pass entry nor recorded count as Revit's own.
        var revitsOwn = newlyDeleted
            .Where(id => IsRevitsOwnDeletion(
                collectableAtPassEntry(id),
                recordedByThePass(id),
                factsBeforeTheWrite?.Invoke(id)))
            .ToArray();

        // Except keeps the order of its first sequence, so Remaining stays ascending.
        return (revitsOwn, newlyDeleted.Except(revitsOwn).ToArray());
    }

    /// <summary>
    /// True when an object the operation added was not recorded as a root and existed before as
    /// Revit's own bookkeeping.
    /// </summary>
    public static bool IsRecordedBookkeepingDeletion(
        bool addedByOperation, bool recordedRoot, NativeEffectFacts? before)
        => addedByOperation && !recordedRoot && before is { Exists: true } facts
            && facts.IsRevitsBookkeeping;

    /// <summary>Decides one element's portfolio membership from its observed facts alone.</summary>
    public static NativeEffect Classify(NativeEffectFacts facts)
    {
        System.ArgumentNullException.ThrowIfNull(facts);

        // This check must come before the next one. An object the operation added and then removed
        // is its own support, while any vanished object it did not add needs a contract.
        if (facts.AddedByOperation && !facts.Exists)
        {
            return NativeEffect.OperationSupport;
        }

        if (!facts.Exists)
        {
            return NativeEffect.RequiresContract;
        }

        // Only existing objects reach this check. HasNoAuthorableSurface holds for an unlisted
        // family type alone, or for a default kind with none of the five surfaces, since && binds
        // tighter than ||.
        if (facts.IsRevitsBookkeeping)
        {
            return NativeEffect.DerivedBookkeeping;
        }

        // A pre-existing object whose authored state still reads as before was only maintained by Revit.
        if (!facts.AddedByOperation && facts.AuthoredStateReadsAsBefore == true)
        {
            // A null AuthoredStateReadsAsBefore means the state was not compared, so it does not
            // count here.
            return NativeEffect.DerivedBookkeeping;
        }

        // A sketch plane hosting nothing is bookkeeping; with a host the change stays a modelled side effect.
        if (facts.Kind == NativeObjectKind.SketchPlane && facts.HostsNothing)
        {
            return NativeEffect.DerivedBookkeeping;
        }

        // Schedules and system browsers that were already there and remain unchanged are Revit's own follow-up.
        if (!facts.AddedByOperation && (facts.Kind == NativeObjectKind.Schedule
            || facts.Kind == NativeObjectKind.SystemBrowser)
            && facts.UnchangedSinceOperationStart)
        {
            return NativeEffect.DerivedBookkeeping;
        }

        // Only added objects of the listed kinds count as support. Any other surviving change that
        // reaches this point requires a contract.
        return facts.AddedByOperation && facts.Kind is
            NativeObjectKind.ParameterBinding
            or NativeObjectKind.PlanSketch
            or NativeObjectKind.ScheduleField
            or NativeObjectKind.SheetTitle
            or NativeObjectKind.SystemBrowser
            or NativeObjectKind.UnlistedFamilyType
            or NativeObjectKind.WallOpening
            ? NativeEffect.OperationSupport
            : NativeEffect.RequiresContract;
    }
}

/// <summary>
/// One changed object described for a person: what happened to it, its class, whether it is a
/// type, its category and its name.
/// </summary>
public sealed record NativeEffectFact(
    NativeEffectChange Change,
    string ClassName,
    bool IsType,
    string Category,
    string Name);
