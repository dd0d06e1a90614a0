namespace RevitAddin.Core;

/// <summary>
/// The boxes of the walls already in the document, filed in a grid of
/// cells so that "does this proposed wall reach any of them" does not
/// walk them all.
/// </summary>
public sealed class PreexistingWallReach
{
    private const double CellMeters = 3.0;

    // Above this, a wall is not filed per cell; it is examined on every query
    // instead.
    private const long MaxCellsPerWall = 4096L;

    // One foot past the thickness.
    private const double ReachBeyondThicknessMeters = 0.3048;

    private readonly int _unlocated;
    private readonly List<WallBox> _walls = new();
    private readonly List<int> _everywhere = new();
    private readonly Dictionary<(long X, long Y), List<int>> _cells = new();

    public PreexistingWallReach(IEnumerable<WallBox> walls)
    {
        ArgumentNullException.ThrowIfNull(walls);
        foreach (var wall in walls)
        {
            // A wall without a box has a reach that cannot be shown clear.
            if (wall is null)
            {
                _unlocated++;
                continue;
            }
            var slot = _walls.Count;
            _walls.Add(wall);
            var first = CellOf(wall.MinX, wall.MinY);
            var last = CellOf(wall.MaxX, wall.MaxY);
            // The count is a long so a very large box cannot overflow it. With 3 m cells, a wall
            // spanning 0 to 200 m on both axes covers 67 × 67 = 4489 cells and goes to
            // _everywhere.
            if ((last.X - first.X + 1) * (last.Y - first.Y + 1) > MaxCellsPerWall)
            {
                _everywhere.Add(slot);
                continue;
            }
            for (var x = first.X; x <= last.X; x++)
            {
                for (var y = first.Y; y <= last.Y; y++)
                {
                    if (!_cells.TryGetValue((x, y), out var bucket))
                    {
                        _cells[(x, y)] = bucket = new List<int>();
                    }

                    bucket.Add(slot);
                }
            }
        }
    }

    /// Preexisting walls this index actually looked at.
    public long WallsExamined { get; private set; }

    /// Whether any preexisting wall's box comes within the proposed wall's
    /// reach.
    public bool Within(CreateWallCommand wall)
    {
        // Unplaced walls leave the reach unknown: conservatively blocked.
        if (_unlocated > 0)
        {
            return true;
        }

        var reach = ReachOf(wall);
        // A wall filed in several cells, or also listed in _everywhere, is examined and counted
        // only once per query.
        var seen = new HashSet<int>();
        // Walls spanning too many cells were never filed, so every query
        // examines them.
        if (_everywhere.Any(candidate => Examine(candidate, reach, seen)))
        {
            return true;
        }

        var first = CellOf(reach.MinX, reach.MinY);
        var last = CellOf(reach.MaxX, reach.MaxY);
        for (var x = first.X; x <= last.X; x++)
        {
            for (var y = first.Y; y <= last.Y; y++)
            {
                if (_cells.TryGetValue((x, y), out var bucket)
                    && bucket.Any(candidate => Examine(candidate, reach, seen)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private bool Examine(int candidate, WallBox reach, HashSet<int> seen)
    {
        if (!seen.Add(candidate))
        {
            return false;
        }

        // This total grows over every query on this instance and is never reset.
        WallsExamined++;
        return _walls[candidate].Touches(reach);
    }

    /// <summary>
    /// The box around the wall's segment, widened on every side by the
    /// thickness plus one foot. Extra points in <paramref name="standingEnds"/>
    /// widen it further and can lower its bottom; with
    /// <paramref name="belowBase"/> the bottom is widened as well.
    /// </summary>
    public static WallBox ReachOf(
        CreateWallCommand wall,
        IReadOnlyList<PointXYZ>? standingEnds = null,
        bool belowBase = false)
    {
        ArgumentNullException.ThrowIfNull(wall);
        // For example, a thickness of 0.2 gives 0.5048 m, so a wall from (0,0) to (4,0) reaches x
        // from -0.5048 to 4.5048.
        var past = wall.ThicknessMeters + ReachBeyondThicknessMeters;
        var bottom = wall.BaseElevationMeters + wall.BaseOffsetMeters;
        var top = bottom + wall.HeightMeters;
        List<(double X, double Y)> ends =
        [
            (wall.StartXMeters, wall.StartYMeters),
            (wall.EndXMeters, wall.EndYMeters),
        ];
        foreach (var point in standingEnds ?? Array.Empty<PointXYZ>())
        {
            ends.Add((point.X, point.Y));
            // Extra points can only lower the bottom. The top stays at base plus height and is
            // never widened.
            bottom = Math.Min(bottom, point.Z);
        }

        return new WallBox(
            ends.Min(end => end.X) - past, ends.Min(end => end.Y) - past,
            belowBase ? bottom - past : bottom,
            ends.Max(end => end.X) + past, ends.Max(end => end.Y) + past, top);
    }

    /// <summary>
    /// Whether a wall can be trusted as this pass's own: a snapshot of the
    /// elements changed before the pass is available and does not hold it,
    /// it is not pinned, and <paramref name="owned"/> claims it. A missing
    /// snapshot is never read as "no changes".
    /// </summary>
    public static bool IsTrustedOwnWall(
        long id,
        bool pinned,
        IReadOnlySet<long>? changedBeforeThePass,
        Func<long, bool> owned)
    {
        ArgumentNullException.ThrowIfNull(owned);
        // Because of short-circuit order, owned is called only for walls that pass the snapshot
        // and pin checks. A null snapshot yields false.
        return changedBeforeThePass is not null && !changedBeforeThePass.Contains(id)
            && !pinned && owned(id);
    }

    /// <summary>
    /// Floor keeps negative coordinates in their own cells: x = -0.5 falls in cell -1, and x = 7.2
    /// falls in cell 2.
    /// </summary>
    private static (long X, long Y) CellOf(double x, double y) =>
        ((long)Math.Floor(x / CellMeters), (long)Math.Floor(y / CellMeters));
}
