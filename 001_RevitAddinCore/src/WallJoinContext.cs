using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The join context text for a wall: which walls it meets at its start and at its end.
/// </summary>
public static class WallJoinContext
{
    /// <summary>How many neighbours are named before the rest are counted.</summary>
    public const int NeighborsNamed = 4;

    /// <summary>
    /// Example: no walls at the start and "A", "B" at the end gives "; joined at start: nothing;
    /// joined at end: A, B".
    /// </summary>
    public static string Describe(IReadOnlyList<string> atStart, IReadOnlyList<string> atEnd) =>
        "; joined at start: " + Names(atStart) + "; joined at end: " + Names(atEnd);

    private static string Names(IReadOnlyList<string> neighbors)
    {
        var count = neighbors.Count;

        // The empty-list arm must stay ahead of the general arm. Example: six neighbours give the
        // first four names followed by ", and 2 more".
        return count switch
        {
            <= NeighborsNamed when count == 0 => "nothing",
            <= NeighborsNamed => string.Join(", ", neighbors),
            _ => string.Join(", ", neighbors.Take(NeighborsNamed)) + $", and {neighbors.Count - NeighborsNamed} more",
        };
    }
}
