namespace RevitAddin.Core;

/// <summary>
/// Which elements edits have touched: the cumulative changed and added ids,
/// and whether a batch removed preexisting elements.
/// </summary>
public sealed record CheckpointTouches(
    IReadOnlySet<long> Ids,
    IReadOnlySet<long> Added,
    bool RemovedPreexisting)
{
    /// <summary>
    /// Set only by Of: true whenever the earlier changed set was non-empty, whatever this batch
    /// did.
    /// </summary>
    public bool OutsideChange { get; init; }

    /// <summary>
    /// Missing any earlier set or the batch is a failed comparison and
    /// yields null. Ids and Added are the earlier sets joined with this
    /// batch; RemovedPreexisting is what this batch alone did.
    /// </summary>
    public static CheckpointTouches? Of(
        IReadOnlySet<long>? changedBefore,
        IReadOnlySet<long>? addedBefore,
        IReadOnlyCollection<long> batch,
        IReadOnlyCollection<long> batchAdded,
        IReadOnlyCollection<long> batchRemovedPreexisting)
    {
        ArgumentNullException.ThrowIfNull(batchAdded);
        ArgumentNullException.ThrowIfNull(batchRemovedPreexisting);
        // A null batch counts as a failed comparison and yields null, while null added or removed
        // collections throw.
        if (changedBefore is null || addedBefore is null || batch is null)
        {
            return null;
        }
        // Fresh sets are built, so the earlier sets are left unchanged. A batch that only adds ids
        // still grows Ids.
        return new CheckpointTouches(
            changedBefore.Union(batch).ToHashSet(),
            addedBefore.Union(batchAdded).ToHashSet(),
            batchRemovedPreexisting.Count > 0)
        {
            OutsideChange = changedBefore.Count > 0,
        };
    }

    /// <summary>
    /// Whether the class is one that no entry reads.
    /// </summary>
    public static bool ReachesNoEntry(string revitClassName) =>
        ReadByNoEntryClasses.Contains(revitClassName);

    /// <summary>
    /// Whether a change to an element of the given class stays within what it
    /// reaches. A sketch part is judged by its owner, unless the owner is
    /// itself an owned part. Otherwise owned parts never qualify; bookkeeping,
    /// instance and no-entry classes do, and kept-when-added classes do when
    /// added.
    /// </summary>
    public static bool StaysWithinWhatItReaches(
        string revitClassName,
        bool added,
        (string OwnerClass, bool Kept)? sketchOwner = null,
        bool revitsBookkeeping = false) =>
        sketchOwner is var (ownerClass, keptWithOwner)
            ? !OwnedPartClasses.Contains(ownerClass)
                && StaysWithinWhatItReaches(
                    ownerClass,
                    keptWithOwner)
            : !OwnedPartClasses.Contains(revitClassName)
                && (revitsBookkeeping
                    || InstanceClasses.Contains(revitClassName)
                    || ReadByNoEntryClasses.Contains(revitClassName)
                    || (added && KeptWhenAddedClasses.Contains(revitClassName)));

    /// <summary>
    /// Classes whose changes always stay within what they reach.
    /// </summary>
    public static readonly IReadOnlySet<string> InstanceClasses =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "Wall",
            "FamilyInstance",
            "Floor",
            "Ceiling",
            "FootPrintRoof",
            "ExtrusionRoof",
            "Opening",
            "WallFoundation",
            "Stairs",
            "StairsRun",
            "StairsLanding",
            "Railing",
            "TopRail",
            "HandRail",
            "ContinuousRail",
            "IndependentTag",
            "RoomTag",
            "Dimension",
            "Room",
            "DirectShape",
            "Toposolid",
            "CurtainGridLine",
            "Mullion",
            "Panel",
        };

    /// <summary>Classes that no entry reads.</summary>
    public static readonly IReadOnlySet<string> ReadByNoEntryClasses =
        new HashSet<string>(StringComparer.Ordinal) { "ProjectInfo" };

    /// <summary>
    /// Classes whose changes stay within what they reach only when the
    /// element was added.
    /// </summary>
    public static readonly IReadOnlySet<string> KeptWhenAddedClasses =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "FamilySymbol",
            "SketchPlane",
            "StairsType",
            "Material",
            "DirectShapeType",
        };

    /// <summary>
    /// Classes that are owned parts; a change to one never stays within what
    /// it reaches on its own account.
    /// </summary>
    public static readonly IReadOnlySet<string> OwnedPartClasses =
        new HashSet<string>(StringComparer.Ordinal) { "Sketch" };
}
