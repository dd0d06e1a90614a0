namespace RevitAddin.Core;

/// <summary>
/// Everything one model change reported about the element it touched, in the one
/// shape the classification rules read.
/// </summary>
/// <param name="ClassName">The element's class.</param>
/// <param name="RevitsBookkeeping">A class Revit records about rather than lets a
/// person draw.</param>
/// <param name="SketchOwnerId">The sketch this element is an edited part of, if any.</param>
/// <param name="SketchOwnerClassName">What the owning sketch was.</param>
/// <param name="TypeOrPartOfANewType">An element created as, or as part of, a new type.</param>
/// <param name="RevitsMepBookkeeping">MEP bookkeeping Revit adds on its own.</param>
public sealed record ChangedElementFacts(
    string ClassName,
    bool RevitsBookkeeping = false,
    long? SketchOwnerId = null,
    string? SketchOwnerClassName = null,
    bool TypeOrPartOfANewType = false,
    bool RevitsMepBookkeeping = false)
{
    /// <summary>True when this change is necessarily contained in what the change
    /// reaches. The membership test is each caller's, through <paramref name="added"/>.</summary>
    public bool StaysWithinWhatItReaches(
        long id,
        IReadOnlySet<long> added)
    {
        ArgumentNullException.ThrowIfNull(added);
        // The same added set decides whether this element and its sketch owner count as new.
        return CheckpointTouches.StaysWithinWhatItReaches(
            ClassName, added.Contains(id), SketchOwner(added), RevitsBookkeeping);
    }

    /// <summary>
    /// How far a reading protected from this change may reach.
    /// </summary>
    public ReadReach ProtectedReadReach(long id, IReadOnlySet<long> added)
    {
        ArgumentNullException.ThrowIfNull(added);
        // Unlike StaysWithinWhatItReaches, this also passes the new-type and MEP bookkeeping
        // flags.
        return NativeStateReadReach.Of(
            ClassName, added.Contains(id), SketchOwner(added),
            RevitsBookkeeping, TypeOrPartOfANewType, RevitsMepBookkeeping);
    }

    /// <summary>
    /// An owner is reported only when both its id and its class are known; either alone yields
    /// none.
    /// </summary>
    private (string ClassName, bool Added)? SketchOwner(IReadOnlySet<long> added) =>
        SketchOwnerId is { } owner && SketchOwnerClassName is { } ownerClass
            ? (ownerClass, added.Contains(owner))
            : null;
}
