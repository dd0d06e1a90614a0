namespace RevitAddin.Core;

/// <summary>
/// One elementary user operation, classified once at the observer.
/// <para>
/// The ids and the edit answer different questions (ADR 0033): the ids attribute what this
/// process just wrote and will apply again, and the edit attributes a change the operator
/// made on a room's boundary, which nothing here applies, so neither can stand in for the
/// other.
/// </para>
/// </summary>
public readonly record struct ModifiedElementCapture(
    long ElementId,
    IReadOnlySet<long>? UndoneIds,
    ObservedRoomEdit? RoomEdit = null)
{
    /// <summary>
    /// Merge this transaction's captures into one entry per element, combining their edits.
    /// </summary>
    /// <remarks>
    /// A later capture replaces an earlier one for the same element. Its edit is combined with
    /// the earlier edit only when it carries no ids; one that carries ids is an element this
    /// process wrote, so the merged entry keeps no edit.
    /// </remarks>
    public static IReadOnlyList<ModifiedElementCapture> OncePerElement(
        IReadOnlyList<ModifiedElementCapture> captures)
    {
        ArgumentNullException.ThrowIfNull(captures);
        var merged = new List<ModifiedElementCapture>(captures.Count);
        // Maps each element id to its slot in merged, so the output keeps the order in which
        // elements were first seen.
        var indexes = new Dictionary<long, int>();
        foreach (var capture in captures)
        {
            if (indexes.TryGetValue(capture.ElementId, out var index))
            {
                // The later capture's ids replace the earlier ones. Its edit is combined with the
                // merged edit so far, which is null if an earlier id-bearing capture reset it.
                merged[index] = capture with
                {
                    RoomEdit = capture.UndoneIds is null
                        ? ObservedRoomEdit.Combine(merged[index].RoomEdit, capture.RoomEdit)
                        : null,
                };
                continue;
            }

            // The first capture for an element is kept as is, edit included, until a later one
            // replaces it.
            indexes[capture.ElementId] = merged.Count;
            merged.Add(capture);
        }

        return merged;
    }
}
