namespace RevitAddin.Core;

/// <summary>Pure arithmetic across the two ids <c>DeleteElementsAsync</c> reports: Revit's dependent-element cascade
/// and the batch's own just-created rollback. Uses the standard tracked-id
/// join, with the time proof supplying the boundary: a batch only ever allocates forward, so every id it added lies
/// at or past the first it did; an id below that was live before the batch ran (ADR-1100 §4c-BATCH).</summary>
public static class BatchRemovals
{
    /// <summary>The members of <paramref name="deletedPreexisting"/> already live at batch start: below the smallest id
    /// the batch added, order preserved, duplicates kept (a cascade may name one id twice — that is one element).</summary>
    public static IReadOnlyCollection<long> ExistedAtStart(IReadOnlyCollection<long> deletedPreexisting, IReadOnlyCollection<long> addedByTheBatch)
    {
        ArgumentNullException.ThrowIfNull(deletedPreexisting);
        ArgumentNullException.ThrowIfNull(addedByTheBatch);
        // With nothing added there is no lower bound, so every deleted id counts as pre-existing
        // and the input comes back as the same collection.
        if (addedByTheBatch.Count == 0)
        {
            return deletedPreexisting;
        }

        // Min cannot throw here because the set is non-empty. The first added id is itself
        // batch-created, hence the strict less-than below. Example: added {105, 107}, deleted {98,
        // 105, 98} gives {98, 98}.
        long firstAdded = addedByTheBatch.Min();
        var preexistingOnly = new List<long>();
        preexistingOnly.AddRange(deletedPreexisting.Where(id => id < firstAdded));
        return preexistingOnly.AsReadOnly();
    }
}
