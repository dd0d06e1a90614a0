namespace RevitAddin.Core;

/// <summary>
/// The rail-id &#x2192; stair-id map the apply pass uses to credit every rail a stair
/// run gets, kept beside <see cref="RailPlan" /> and pure for the same reason: the
/// Revit walk that fills it is one loop, but the mapping is testable.
/// </summary>
/// <remarks>
/// First writer wins: a rail recorded for a second stair keeps its first owner.
/// </remarks>
public sealed class RailOwnerIndex
{
    private readonly Dictionary<long, long> _owners = new();

    public RailOwnerIndex(IEnumerable<(long StairId, IEnumerable<long> RailIds)> stairs)
    {
        ArgumentNullException.ThrowIfNull(stairs);
        // Stairs are recorded in enumeration order, so when two stairs list the same rail, the
        // earlier one keeps it.
        foreach (var (stairId, railIds) in stairs) Record(stairId, railIds);
    }

    public void Record(long stairId, IEnumerable<long> railIds)
    {
        ArgumentNullException.ThrowIfNull(railIds);
        // TryAdd ignores a rail already held, including a repeat within the same stair.
        foreach (var railId in railIds) _owners.TryAdd(railId, stairId);
    }

    /// <summary>The stair that owns the rail, or <c>null</c> if no stair was recorded.</summary>
    public long? OwnerOf(long railId) =>
        _owners.TryGetValue(railId, out var owner) ? owner : null;
}
