namespace RevitAddin.Core;

/// <summary>
/// The ids carried readings may be refreshed on, or - when <see cref="Ids"/> is null -
/// why they may not be refreshed at all.
/// </summary>
public sealed record CarriedReadingsRetake(IReadOnlySet<long>? Ids, string? WhyWhole)
{
    internal static CarriedReadingsRetake Whole(string why) =>
        new(null, why);
}

/// <summary>
/// The decision behind <see cref="CarriedReadings{TReadings}.Adopt"/>: given what an
/// update's settle reports, name the ids the carried readings may be refreshed on
/// (every changed id plus the sketch owning each), or why they may not be refreshed.
/// </summary>
public static class CarriedReadingsRule
{
    /// <summary>
    /// Caps the names listed: nine blockers print six names and "and 3 more".
    /// </summary>
    private const int BlockersNamed = 6;

    /// <remarks>
    /// <paramref name="unverified"/> skips the per-element blockers and a person's
    /// change; the reached ids are still computed.
    /// </remarks>
    /// <param name="removedWithoutPriorState">Changed ids which no longer resolve but
    /// are known removals; they do not block.</param>
    public static CarriedReadingsRetake RetakeFor(
        IReadOnlySet<long>? changed,
        IReadOnlySet<long>? added,
        bool byAPerson,
        Func<long, ChangedElementFacts?> factsOf,
        bool unverified = false,
        IReadOnlySet<long>? removedWithoutPriorState = null)
    {
        ArgumentNullException.ThrowIfNull(factsOf);
        // Null means unknown and refuses the carry; empty sets are known, and yield an empty id
        // set, adopted without a refresh.
        if (changed is null || added is null)
        {
            return CarriedReadingsRetake.Whole(
                "what changed since the last accepted checkpoint is unknown (a delete, an Undo or Redo, a capture failure)");
        }
        // A person's change refuses only a verified batch.
        if (byAPerson && !unverified)
        {
            return CarriedReadingsRetake.Whole("a person changed the document since the last accepted checkpoint");
        }
        // What the readings reach into: the changed ids, plus the owning
        // sketch of every changed element.
        var reached = new HashSet<long>(changed);
        var blockers = new List<string>();
        foreach (var id in changed)
        {
            // Facts are looked up even when unverified, because sketch owners still widen the
            // reached ids.
            var facts = factsOf(id);
            if (!unverified && Blocker(id, facts, added, removedWithoutPriorState)
                    is { } blocker)
            {
                blockers.Add(blocker);
            }
            // Only changed ids and their sketch owners are reached; an id that appears only in
            // added is never refreshed.
            if (facts?.SketchOwnerId is { } owner)
            {
                reached.Add(owner);
            }
        }
        // Sorted ordinally, so the message does not depend on the set's enumeration order.
        return blockers.Count == 0 ? new(reached, null) : CarriedReadingsRetake.Whole(
            string.Join(", ",
                blockers.Order(StringComparer.Ordinal).Take(BlockersNamed)) +
            (blockers.Count > BlockersNamed ? $" and {blockers.Count - BlockersNamed} more" : "")
            + " can change readings they do not name");
    }

    /// <summary>
    /// What this changed id is, as a blocker, or nothing when it cannot move readings
    /// it does not name: an element whose protected reads reach everything blocks, and
    /// an id which no longer resolves blocks unless it is a known removal.
    /// </summary>
    private static string? Blocker(
        long id,
        ChangedElementFacts? facts,
        IReadOnlySet<long> added,
        IReadOnlySet<long>? removedWithoutPriorState)
    {
        // An id without facts no longer resolves; it blocks unless listed as a known removal.
        if (facts is null)
        {
            return removedWithoutPriorState is not null && removedWithoutPriorState.Contains(id)
                ? null
                : $"changed element {id}, which no longer resolves";
        }
        // Only a reach of Every blocks; the label says whether the element is new or changed.
        return facts.ProtectedReadReach(id, added) == ReadReach.Every
            ? $"{(added.Contains(id) ? "new" : "changed")} {facts.ClassName} {id}"
            : null;
    }
}
