namespace RevitAddin.Core;

/// <summary>
/// Straight-line geometry for routed travel distance: distances between points, the nearest exit to a point, and
/// the boundary vertex that lies farthest from its nearest exit.
/// </summary>
public static class RoutedDistanceGeometry
{
    public static double Distance((double X, double Y) a, (double X, double Y) b)
    {
        // Example: (0, 0) to (3, 4) gives dx = -3, dy = -4, distance 5.
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>The exit point nearest <paramref name="point"/>, or null when there are no exits.</summary>
    public static (double X, double Y)? NearestExit((double X, double Y) point, IReadOnlyList<(double X, double Y)> exits)
    {
        // An empty exit list gives null rather than throwing.
        if (exits.Count == 0) return null;
        (double X, double Y) best = exits[0];
        double bestDistance = Distance(point, best);
        for (int i = 1; i < exits.Count; i++)
        {
            double d = Distance(point, exits[i]);
            // Strict comparison, so among exits at equal distance the earliest in the list is
            // kept.
            if (d < bestDistance) { bestDistance = d; best = exits[i]; }
        }
        return best;
    }

    /// <summary>
    /// The boundary vertex farthest from its own nearest exit — the worst point in the room. Null when there is
    /// no boundary or no exit.
    /// </summary>
    public static (double X, double Y)? MostRemoteBoundaryVertex(IReadOnlyList<(double X, double Y)> boundary, IReadOnlyList<(double X, double Y)> exits)
    {
        if (boundary.Count == 0 || exits.Count == 0) return null;
        (double X, double Y) chosen = boundary[0];
        // Starting below every finite distance means the first vertex always replaces the
        // placeholder.
        double worst = double.NegativeInfinity;
        foreach ((double X, double Y) vertex in boundary)
        {
            (double X, double Y)? exit = NearestExit(vertex, exits);
            if (exit is null) continue;
            double remote = Distance(vertex, (exit.Value.X, exit.Value.Y));
            // Strict comparison keeps the earliest of equally remote vertices. Example: boundary
            // (0, 0), (10, 0) with one exit at (0, 0) gives distances 0 and 10, so (10, 0) is
            // chosen.
            if (remote > worst) { worst = remote; chosen = vertex; }
        }
        return chosen;
    }
}

/// <summary>A plan view of a level, reduced to what the view choice depends on.</summary>
/// <param name="LevelId">The element id of the view's level.</param>
/// <param name="ViewId">The view's element id.</param>
/// <param name="IsTemplate">Whether the view is a template — templates are assigned to other views, never viewed.</param>
/// <param name="IsFloorPlan">Whether it is a floor plan, the view Path of Travel is measured in.</param>
/// <param name="CropActive">Whether its crop region is in effect. A route through anything outside an active crop
/// can be missed.</param>
public sealed record RoutedDistancePlanView(long LevelId, long ViewId, bool IsTemplate, bool IsFloorPlan, bool CropActive);

/// <summary>
/// Which view Revit's Path of Travel runs in for each level, and which levels could not be measured.
/// </summary>
/// <param name="ViewByLevel">The chosen view per level id. Skipped levels are absent rather than mapped to null.</param>
/// <param name="Skipped">Levels with no usable floor plan view, in the order the levels were given.</param>
public sealed record RoutedDistanceViews(
    IReadOnlyDictionary<long, long> ViewByLevel,
    IReadOnlyList<RoutedDistanceLevel> Skipped)
{
    /// <summary>
    /// The failure report's account of the levels left unmeasured, or null when every level was measured. The
    /// wording says what the person should do about it.
    /// </summary>
    public string? SkipNotice =>
        Skipped.Count == 0
            ? null
            : $"FennoRa did not measure the routed travel distance on {CountPhrase.Of(Skipped.Count, "level", null)} " +
              $"({string.Join(", ", Skipped.Select(level => level.Name))}): each has no floor plan view without an active crop " +
              "region, and Revit's Path of Travel in a cropped view can miss the shortest route. Add a floor plan of the level with its crop region off to measure it.";
}

/// <summary>A level to be measured.</summary>
/// <param name="LevelId">The element id of the level.</param>
/// <param name="Name">The level's display name, for the failure text.</param>
public sealed record RoutedDistanceLevel(long LevelId, string Name);

/// <summary>Chooses the view each level's routed travel distance is measured in.</summary>
public static class RoutedDistanceViewChoice
{
    /// <param name="levels">The levels to measure, in the order to report them.</param>
    /// <param name="views">Every view in the document; templates, non-floor-plans and cropped views are ignored.</param>
    /// <returns>The chosen view per level, and the levels no view could measure.</returns>
    public static RoutedDistanceViews Choose(IEnumerable<RoutedDistanceLevel> levels, IEnumerable<RoutedDistancePlanView> views)
    {
        // The smallest element id wins, so the order the views arrive in never decides which view is measured.
        Dictionary<long, long> viewByLevel = views
            .Where(view => !view.IsTemplate && view.IsFloorPlan && !view.CropActive)
            .GroupBy(view => view.LevelId)
            .ToDictionary(group => group.Key, group => group.Min(view => view.ViewId));
        // The levels are enumerated twice below, so they are materialised once to keep both passes
        // over the same sequence.
        List<RoutedDistanceLevel> levelList = levels.ToList();
        // Level ids must be distinct; a repeated id makes ToDictionary throw.
        Dictionary<long, long> resolved = levelList
            .Where(level => viewByLevel.ContainsKey(level.LevelId))
            .ToDictionary(level => level.LevelId, level => viewByLevel[level.LevelId]);
        // Skipped levels keep the order the levels were given in, which the notice reports.
        return new(resolved, levelList.Where(level => !viewByLevel.ContainsKey(level.LevelId)).ToList());
    }
}
