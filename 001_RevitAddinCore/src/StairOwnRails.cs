namespace RevitAddin.Core;

/// The railing state an edited stair's own rails carry: type id and base offset.
public readonly record struct OwnRailState(long TypeId, double? BaseOffsetFeet);

public static class StairOwnRails
{
    /// A rail as placed: 0 base offset.
    public static OwnRailState Built(long typeId) => new(typeId, 0);

    /// <summary>
    /// Whether <paramref name="live"/> still carries every rail in
    /// <paramref name="built"/>, as many each, with the same type and a base offset equal
    /// within the shared length tolerance. null when a live offset cannot be read.
    /// </summary>
    public static bool? StandAsBuilt(
        IReadOnlyList<OwnRailState> built,
        IReadOnlyList<OwnRailState> live)
    {
        ArgumentNullException.ThrowIfNull(built);
        ArgumentNullException.ThrowIfNull(live);
        // An unreadable live offset answers null before counts are compared, even when the counts
        // differ.
        if (live.Any(rail => rail.BaseOffsetFeet is null))
            return null;
        if (built.Count != live.Count)
            return false;
        // Each matched live rail is removed, so duplicates must match one to one: two built rails
        // of one type at offset 0 need two such live rails.
        var remaining = live.ToList();
        foreach (var rail in built)
        {
            var match = remaining.FindIndex(standing =>
                standing.TypeId == rail.TypeId &&
                SameLength(standing.BaseOffsetFeet, rail.BaseOffsetFeet));
            if (match < 0)
                return false;
            remaining.RemoveAt(match);
        }

        return true;
    }

    /// <summary>
    /// A missing offset on either side never matches.
    /// </summary>
    private static bool SameLength(double? aFeet, double? bFeet) =>
        aFeet is { } a && bFeet is { } b &&
        RevitLengthUnits.SameLengthMeters(RevitLengthUnits.ToMeters(a), RevitLengthUnits.ToMeters(b));
}
