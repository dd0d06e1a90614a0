/*
 * Holds element fields and level intents that were kept, overwritten unread or unreadable, with
 * equality based on list contents.
 */
namespace RevitAddin.Core;

public sealed record KeptValues(
    IReadOnlyList<ElementField> Fields,
    IReadOnlyList<ElementField> OverwroteUnread,
    IReadOnlyList<InapplicableIntent> LevelDivergences,
    IReadOnlyList<ElementField> Unreadable)
{
    /// <summary>
    /// Shared empty instance, for which KeepsAPersonsValue is false.
    /// </summary>
    public static KeptValues None { get; } = new(
        Array.Empty<ElementField>(),
        Array.Empty<ElementField>(),
        Array.Empty<InapplicableIntent>(),
        Array.Empty<ElementField>());

    public static IReadOnlyList<ElementField> LevelFields { get; } = [ElementField.Level, ElementField.BaseLevel, ElementField.TopLevel];

    /// <summary>
    /// OverwroteUnread and LevelDivergences alone never make this true.
    /// </summary>
    public bool KeepsAPersonsValue => Fields.Count > 0 || Unreadable.Count > 0;

    /// <summary>
    /// Compares each pair of lists item by item in order, so separate list objects with the same
    /// items count as equal.
    /// </summary>
    public bool Equals(KeptValues? other) =>
        other is not null
        && Fields.SequenceEqual(other.Fields)
        && OverwroteUnread.SequenceEqual(other.OverwroteUnread)
        && LevelDivergences.SequenceEqual(other.LevelDivergences)
        && Unreadable.SequenceEqual(other.Unreadable);

    /// <summary>
    /// Hashes only the counts, which equal sequences always share, so it stays consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Fields.Count, OverwroteUnread.Count, LevelDivergences.Count, Unreadable.Count);
}
