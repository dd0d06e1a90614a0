namespace RevitAddin.Core;

/// <summary>
/// How a built topographic site is fitted to a changed request — the vertex test
/// and the refusal, held where they can be tested without Revit.
///</summary>
public static class ToposolidUpdate
{
    /// <summary>
    /// Whether the terrain's surface already carries exactly the request's points —
    /// the same count, each live point taking a distinct request point within the
    /// tolerance.
    /// </summary>
    public static bool VertexSetMatches(IReadOnlyList<PointXYZ> live, IReadOnlyList<PointXYZ> target, double toleranceFeet)
        => VertexSetMatches(live, target, toleranceFeet, null);

    /// <summary>
    /// <paramref name="onTargetVisited"/> reports every visited candidate target.
    /// It is a measurement seam, without making an ordinary caller pay for a
    /// measurement it never uses.
    /// </summary>
    internal static bool VertexSetMatches(IReadOnlyList<PointXYZ> live, IReadOnlyList<PointXYZ> target, double toleranceFeet, Action? onTargetVisited)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(target);

        // Equal counts, with each target taken at most once, make every successful take a
        // one-to-one pairing. Two empty sets match.
        if (live.Count != target.Count)
        {
            return false;
        }

        // A bijection by matching count and taken targets: each target can be
        // taken by one live vertex only.
        var index = new PointMatchIndex(target, toleranceFeet, onTargetVisited);
        foreach (var point in live)
        {
            // A live point with no untaken target in tolerance ends the test at once. The
            // remaining points are not visited.
            if (!index.TryTake(point))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The changed value held because the route to it would rebuild the terrain
    /// and destroy the graded platforms standing on it.
    /// </summary>
    public static InapplicableIntent RestructureRefused(CreateToposolidCommand command, string changedField, int subDivisionCount)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The field name is shown in the finding, so a null or empty one throws.
        ArgumentException.ThrowIfNullOrEmpty(changedField);

        // Only a count of exactly one is singular, so zero reads "0 graded platforms".
        var platforms = $"{subDivisionCount} graded platform{(subDivisionCount == 1 ? string.Empty : "s")}";
        return new InapplicableIntent(
            Element: command.SourceName,
            Field: changedField,
            Requested: $"a changed {changedField} on this terrain",
            Actual: "not applied — the terrain keeps its current value",
            Reason: $"honoring this edit means rebuilding the terrain, and Revit would delete the {platforms} standing on it with nothing to rebuild them. Move the change to the platforms first, or re-author the site so the platforms are created after the terrain settles",
            Severity: "high");
    }
}
