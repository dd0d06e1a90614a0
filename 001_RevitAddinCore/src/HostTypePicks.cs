namespace RevitAddin.Core;

/// <summary>
/// Records the types the automation picked for placed elements, one per family key, and hands back only
/// those picks whose element still carries the picked family and type.
/// </summary>
public sealed class HostTypePicks
{
    private readonly object _gate = new();
    /// <summary>
    /// Each entry keeps the element it was placed on, so Drain can check that the element still
    /// carries the pick.
    /// </summary>
    private readonly Dictionary<string, (RevitAddin.Core.Wire.HostTypePickEvent Event, long ElementId)> _picks =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Records a pick for a placed element. Fallback placements, commands without a library row
    /// category, and types the command already named are not recorded; the first pick per family key wins.
    /// </summary>
    public void Placed(
        IElementCommand command,
        TypeAuthority authority,
        string family,
        string typeName,
        bool minted,
        long elementId)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Fallback placements and commands without a non-empty row category are never recorded.
        if (authority == TypeAuthority.Fallback
            || LibraryFamilyLoading.RowKey(command) is not { } rowKey
            || rowKey.Category is not { Length: > 0 })
            return;
        if (AlreadyNamed(command, authority, family, typeName)) return;
        // The pattern above ensures the category is non-empty here.
        var category = rowKey.Category!;
        var familyKey = LibraryFamilyRow.KeyFor(rowKey)!.Item1;
        var evt = new RevitAddin.Core.Wire.HostTypePickEvent
        {
            Actor = "automation",
            Reason = "forward_apply",
            Payload = new RevitAddin.Core.Wire.HostTypePickPayload
            {
                FamilyTypeElement = familyKey,
                Rung = minted ? RevitAddin.Core.Wire.HostTypePickPayloadRung.Minted : RevitAddin.Core.Wire.HostTypePickPayloadRung.Library,
                Candidate = new RevitAddin.Core.Wire.HostTypePickCandidate
                {
                    Category = category,
                    Family = family,
                    TypeName = typeName,
                },
            },
        };
        // TryAdd keeps the first pick per family key. Later placements under that key are ignored
        // until Drain empties the map.
        lock (_gate) _picks.TryAdd(familyKey, (evt, elementId));
    }

    /// <summary>
    /// True when the command authored this family and either this type, or no type while the placement
    /// reads as picked.
    /// </summary>
    static bool AlreadyNamed(IElementCommand command, TypeAuthority authority, string family, string typeName)
        => LibraryFamilyLoading.AuthoredFamily(command) == family
           && (LibraryFamilyLoading.AuthoredType(command) == typeName
               || (authority == TypeAuthority.Picked
                   && LibraryFamilyLoading.AuthoredType(command) is null));

    /// <summary>
    /// Drains all recorded picks, ordered by family key, and returns those whose element still carries
    /// the picked family and type name; the rest are dropped.
    /// </summary>
    public IReadOnlyList<(RevitAddin.Core.Wire.HostTypePickEvent Event, long ElementId)> Drain(
        Func<long, (string Family, string Name)?> standing)
    {
        ArgumentNullException.ThrowIfNull(standing);
        lock (_gate)
        {
            // Sorting by key gives a stable order whatever the insertion order. A pick is dropped
            // when standing returns null or reports a different family or type name. Note that
            // standing runs while the lock is held.
            var journaled = _picks.OrderBy(pick => pick.Key, StringComparer.Ordinal)
                .Select(pick => pick.Value)
                .Where(pick => standing(pick.ElementId) is { } record
                    && record.Family == pick.Event.Payload.Candidate.Family
                    && record.Name == pick.Event.Payload.Candidate.TypeName)
                .ToArray();
            // Dropped picks are cleared too, so a stale pick is not checked again on the next
            // drain.
            _picks.Clear();
            return journaled;
        }
    }

    /// <summary>
    /// Restores a previously recorded pick unless one is already recorded for its family key.
    /// </summary>
    public void Restore(RevitAddin.Core.Wire.HostTypePickEvent pick, long elementId)
    {
        ArgumentNullException.ThrowIfNull(pick);
        var correlationKey = pick.Payload.FamilyTypeElement;
        // This uses the same first-wins rule, so a pick recorded since the last drain takes
        // precedence over a restored one.
        lock (_gate) _picks.TryAdd(correlationKey, (pick, elementId));
    }
}
