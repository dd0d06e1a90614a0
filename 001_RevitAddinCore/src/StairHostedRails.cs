/*
 * Assigns railing commands to the staircase commands that host them, using plan-view bounding
 * boxes in meters. SelectAllForStairs runs three passes: stairs whose rails are already derived
 * keep them, climbing rails go to the overlapping stair chosen by SelectForStairs, and flat rails
 * are dropped onto a flight whose padded footprint contains them and whose direction they follow.
 * A shared set of claimed rail names stops a later pass from taking a rail an earlier pass placed.
 * ByDslStair regroups the result under each stair's parent name, WithHostedRails copies both
 * groupings onto a stair command, and Select flattens everything into rail names.
 */
namespace RevitAddin.Core;

public static class StairHostedRails
{
    /// <summary>
    /// Padding added on every side of a stair's corner box in TryStairBox, so climbing rails lying
    /// slightly outside the flights still overlap it.
    /// </summary>
    public const double FootprintMarginMeters = 0.3;

    /// <summary>
    /// Used twice in TryFlightBox: added to the flight width as the side offset, then again on
    /// every side of the resulting box.
    /// </summary>
    public const double LandingMarginMeters = 0.15;

    /// <summary>
    /// Slack when comparing rail elevations against level elevations, both in pass three and for
    /// the band test in SelectForStairs.
    /// </summary>
    public const double LandingLevelToleranceMeters = 0.05;

    /// <summary>
    /// Minimum absolute cosine between a rail's chord and the flight direction; about cos 20°, so
    /// chords within roughly 20 degrees of the flight axis, either way, pass.
    /// </summary>
    public const double AlongFlightCosine = 0.9397;

    /// <summary>
    /// Fraction of the flight's run that a rail's chord must span in RunsAlong.
    /// </summary>
    public const double StringerLengthFraction = 0.5;

    /// <summary>
    /// Returns the name of every rail placed in any group by SelectAllForStairs; the set drops
    /// names repeated across stairs.
    /// </summary>
    public static ISet<string> Select(IReadOnlyList<IElementCommand> commands)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rails in SelectAllForStairs(commands).Values)
        {
            foreach (var rail in rails)
            {
                names.Add(rail.SourceName);
            }
        }

        return names;
    }

    /// <summary>
    /// All of <paramref name="commands"/>' hosted rails, grouped by the staircase
    /// (<see cref="CreateStairCommand.SourceName"/>) that absorbs each: a stair's own
    /// derived rails, rails matched by footprint overlap (<see cref="SelectForStairs"/>),
    /// and flat rails lying inside a flight's footprint and running along it.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<CreateRailingCommand>> SelectAllForStairs(
        IReadOnlyList<IElementCommand> commands)
    {
        ArgumentNullException.ThrowIfNull(commands);
        var byStair = new Dictionary<string, IReadOnlyList<CreateRailingCommand>>(StringComparer.Ordinal);
        HashSet<string> hostedNames = new(StringComparer.Ordinal);
        // Pass one: only stairs with RailsDerived take part, and their HostedRails are used
        // unchanged; their rail names are claimed so the later passes skip those rails.
        foreach (var stair in commands.OfType<CreateStairCommand>())
        {
            if (!stair.RailsDerived)
            {
                continue;
            }

            byStair[stair.SourceName] = stair.HostedRails;
            hostedNames.UnionWith(stair.HostedRails.Select(rail => rail.SourceName));
        }

        // Pass two: the remaining rails are matched to stairs by footprint overlap.
        var pendingRails = commands.Where(c => !(c is CreateStairCommand { RailsDerived: true })
            && (c is not CreateRailingCommand rail || !hostedNames.Contains(rail.SourceName))).ToList();
        foreach (var (stairName, rails) in SelectForStairs(pendingRails))
        {
            // The lists stored here are the List instances built by SelectForStairs, which
            // DropRail in pass three may append to in place.
            byStair[stairName] = rails;
            foreach (var rail in rails)
            {
                hostedNames.Add(rail.SourceName);
            }
        }

        // Pass three: flat rails lying inside a flight's own footprint and running along it.
        var stairs = new List<CreateStairCommand>();
        // Candidates for pass three are the non-derived stairs with at least one flight or
        // landing.
        foreach (var stair in pendingRails.OfType<CreateStairCommand>())
        {
            if (stair.Flights.Count > 0 || stair.Landings.Count > 0)
            {
                stairs.Add(stair);
            }
        }

        if (stairs.Count == 0)
        {
            return byStair;
        }

        // Iterates every rail in the full command list; the claimed-name check is what excludes
        // rails placed by passes one and two.
        foreach (var rail in commands.OfType<CreateRailingCommand>())
        {
            // Only flat rails (climb of 0.01 m or less) with a non-empty path are tested here, the
            // complement of pass two's climb threshold.
            if (hostedNames.Contains(rail.SourceName)
                || ForwardTranslator.RailingClimbMeters(rail.PathMeters) > 0.01
                || !TryPathBox(rail.PathMeters, out var railBox))
            {
                continue;
            }

            var dropped = false;
            foreach (var stair in stairs)
            {
                foreach (var flight in stair.Flights)
                {
                    // A flight without its own top level uses the stair's top level.
                    var topZ = flight.TopLevelElevationMeters ?? stair.TopLevelElevationMeters;
                    // The rail's base must lie between the flight's two levels in either order,
                    // widened by the tolerance; base 0.0 and top 3.0 accept rails based from -0.05
                    // to 3.05 m.
                    if (rail.BaseElevationMeters
                            < Math.Min(flight.BaseLevelElevationMeters, topZ) - LandingLevelToleranceMeters
                        || rail.BaseElevationMeters
                            > Math.Max(flight.BaseLevelElevationMeters, topZ) + LandingLevelToleranceMeters
                        || !TryFlightBox(flight, out var flightBox)
                        || !Inside(flightBox, railBox)
                        || !RunsAlong(rail.PathMeters, flight))
                    {
                        continue;
                    }

                    // The first matching flight wins, searching stairs in command order and
                    // flights in list order.
                    DropRail(byStair, hostedNames, stair.SourceName, rail);
                    dropped = true;
                    break;
                }

                if (dropped)
                {
                    break;
                }
            }
        }

        return byStair;
    }

    /// <summary>
    /// Assigns each climbing rail (climb above 0.01 m) to one stair whose padded flight footprint
    /// overlaps the rail's plan box; stairs without flights get no box and are ignored.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<CreateRailingCommand>> SelectForStairs(
        IReadOnlyList<IElementCommand> commands)
    {
        ArgumentNullException.ThrowIfNull(commands);
        var stairBoxes = new List<(string Name, Box Box, double BaseLevelZ, double TopLevelZ)>();
        foreach (var command in commands)
        {
            if (command is CreateStairCommand stair && TryStairBox(stair, out var box))
            {
                stairBoxes.Add((stair.SourceName, box, stair.BaseLevelElevationMeters,
                    stair.TopLevelElevationMeters));
            }
        }

        var byStair = new Dictionary<string, IReadOnlyList<CreateRailingCommand>>(StringComparer.Ordinal);
        if (stairBoxes.Count == 0)
        {
            return byStair;
        }

        foreach (var command in commands)
        {
            if (command is not CreateRailingCommand rail
                || ForwardTranslator.RailingClimbMeters(rail.PathMeters) <= 0.01
                || !TryPathBox(rail.PathMeters, out var railBox))
            {
                continue;
            }

            var railMinZ = double.MaxValue;
            var railMaxZ = double.MinValue;
            foreach (var point in rail.PathMeters)
            {
                railMinZ = Math.Min(railMinZ, point.Z);
                railMaxZ = Math.Max(railMaxZ, point.Z);
            }

            // Path Z values are offset by the rail's base elevation here; base 3.0 with path Z
            // from 0 to 1.5 gives a mid height of 3.75.
            var railMidZ = rail.BaseElevationMeters + (railMinZ + railMaxZ) / 2;

            string? best = null;
            // Ranking key for the current best stair; it is only read after best is set, since the
            // first overlapping stair is taken unconditionally.
            var bestKey = (Inside: false, BandCentered: false, Area: double.MaxValue);
            foreach (var entry in stairBoxes)
            {
                if (!Overlaps(entry.Box, railBox))
                {
                    continue;
                }

                // True when the rail's mid height falls within the stair's base-to-top level band,
                // widened by the tolerance at both ends.
                var bandCentered = railMidZ >= entry.BaseLevelZ - LandingLevelToleranceMeters
                    && railMidZ <= entry.TopLevelZ + LandingLevelToleranceMeters;
                var key = (Inside(entry.Box, railBox), bandCentered, BoxArea(entry.Box));
                // Better prefers containment, then band centering, then the smaller box; on equal
                // keys the earlier stair is kept because the area test is strict.
                if (best == null || Better(key, bestKey))
                {
                    best = entry.Name;
                    bestKey = key;
                }
            }

            if (best != null)
            {
                // Every value stored in byStair by this method is a List created below, so the
                // cast recovers it for appending.
                var rails = byStair.TryGetValue(best, out var existing)
                    ? (List<CreateRailingCommand>)existing
                    : new List<CreateRailingCommand>();
                rails.Add(rail);
                byStair[best] = rails;
            }
        }

        return byStair;
    }

    /// <summary>
    /// Merges groups whose stair command names share a parent per FanOutKey.ParentOf; a name with
    /// no parent is its own key, and rails are concatenated in dictionary enumeration order.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<CreateRailingCommand>> ByDslStair(
        IReadOnlyDictionary<string, IReadOnlyList<CreateRailingCommand>> hostedByStair)
    {
        ArgumentNullException.ThrowIfNull(hostedByStair);
        var grouped = new Dictionary<string, List<CreateRailingCommand>>(StringComparer.Ordinal);
        foreach (var (stairCommandName, rails) in hostedByStair)
        {
            var dslStairName = DslStairName(stairCommandName);
            if (!grouped.TryGetValue(dslStairName, out var all))
            {
                grouped[dslStairName] = all = [];
            }

            all.AddRange(rails);
        }

        return grouped.ToDictionary(
            entry => entry.Key,
            IReadOnlyList<CreateRailingCommand> (entry) => entry.Value,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Attaches <paramref name="command"/>'s own hosted rails and the union of the rails
    /// of every command sharing its source stair.
    /// </summary>
    public static IElementCommand WithHostedRails(
        IElementCommand command,
        IReadOnlyDictionary<string, IReadOnlyList<CreateRailingCommand>> hostedByStair,
        IReadOnlyDictionary<string, IReadOnlyList<CreateRailingCommand>> hostedByDslStair)
    {
        ArgumentNullException.ThrowIfNull(hostedByStair);
        ArgumentNullException.ThrowIfNull(hostedByDslStair);
        // Non-stair commands, and stairs whose parent name has no group, are returned unchanged.
        if (command is not CreateStairCommand stair
            || !hostedByDslStair.TryGetValue(DslStairName(stair.SourceName), out var grouped))
        {
            return command;
        }

        // The with expression returns a modified copy; the stair's own group replaces HostedRails
        // when present, otherwise the existing HostedRails is kept.
        return stair with
        {
            HostedRails = hostedByStair.TryGetValue(stair.SourceName, out var own) ? own : stair.HostedRails,
            WholeStairHostedRails = grouped,
        };
    }

    private static string DslStairName(string stairCommandName) => FanOutKey.ParentOf(stairCommandName) ?? stairCommandName;

    /// <summary>
    /// Lexicographic comparison: containment outranks band centering, which outranks a smaller
    /// area.
    /// </summary>
    private static bool Better((bool Inside, bool BandCentered, double Area) candidate, (bool Inside, bool BandCentered, double Area) incumbent)
    {
        if (candidate.Inside != incumbent.Inside)
        {
            return candidate.Inside;
        }

        if (candidate.BandCentered != incumbent.BandCentered)
        {
            return candidate.BandCentered;
        }

        return candidate.Area < incumbent.Area;
    }

    private static double BoxArea(Box b)
    {
        // Negative extents are clamped to zero so an inverted box has area 0.
        return Math.Max(b.MaxX - b.MinX, 0) * Math.Max(b.MaxY - b.MinY, 0);
    }

    private static bool Overlaps(Box a, Box b)
    {
        // Inclusive on every edge, so boxes that only touch count as overlapping.
        return a.MinX <= b.MaxX && b.MinX <= a.MaxX && a.MinY <= b.MaxY && b.MinY <= a.MaxY;
    }

    private static bool Inside(Box a, Box b)
    {
        // True when a fully contains b, boundaries included.
        return a.MinX <= b.MinX && b.MaxX <= a.MaxX && a.MinY <= b.MinY && b.MaxY <= a.MaxY;
    }

    /// <summary>
    /// Whether the rail's start→end chord runs along the flight's direction (either sign,
    /// within <see cref="AlongFlightCosine"/>) and covers at least
    /// <see cref="StringerLengthFraction"/> of the flight's run.
    /// </summary>
    private static bool RunsAlong(IReadOnlyList<PointXYZ> path, StairFlightData flight)
    {
        if (path == null || path.Count < 2)
        {
            return false;
        }

        // Only the path's first and last points are used, so intermediate bends do not affect the
        // result.
        var rdx = path[^1].X - path[0].X;
        var rdy = path[^1].Y - path[0].Y;
        var magnitude = Math.Sqrt(rdx * rdx + rdy * rdy);
        if (magnitude <= 1e-9)
        {
            return false;
        }

        // The absolute value accepts rails drawn in either direction along the flight.
        if (Math.Abs(rdx / magnitude * flight.DirectionX + rdy / magnitude * flight.DirectionY)
            < AlongFlightCosine)
        {
            return false;
        }

        // The run counts one tread fewer than risers, with a floor of one tread; 10 risers at 0.28
        // m give 2.52 m, so the chord must be at least 1.26 m.
        var flightRun = flight.TreadDepthMeters * Math.Max(flight.RiserCount - 1, 1);
        return magnitude >= flightRun * StringerLengthFraction;
    }

    private static void DropRail(
        Dictionary<string, IReadOnlyList<CreateRailingCommand>> hostedByStair,
        HashSet<string> hostedNames,
        string stairName,
        CreateRailingCommand rail)
    {
        // Values reaching here are expected to be the List instances from SelectForStairs or this
        // method, which are extended in place; the rail name is also claimed.
        var rails = hostedByStair.TryGetValue(stairName, out var existing)
            ? (List<CreateRailingCommand>)existing
            : [];
        rails.Add(rail);
        hostedByStair[stairName] = rails;
        hostedNames.Add(rail.SourceName);
    }

    /// <summary>
    /// Always returns true; curved flights get a square around their center with radius inner
    /// radius plus width plus margin.
    /// </summary>
    private static bool TryFlightBox(StairFlightData flight, out Box box)
    {
        box = default;
        if (!flight.IsStraight)
        {
            var r = flight.InnerRadiusMeters + flight.WidthMeters + LandingMarginMeters;
            box = new Box(flight.CenterXMeters - r, flight.CenterYMeters - r, flight.CenterXMeters + r,
                flight.CenterYMeters + r);
            return true;
        }

        // Straight flights use the full riser count here, unlike RunsAlong; direction (1,0),
        // origin (0,0), 10 risers at 0.28 m and width 1.0 give X from -0.15 to 2.95 and Y from
        // -1.3 to 1.3.
        var runLength = flight.RiserCount * flight.TreadDepthMeters;
        var ex = flight.OriginXMeters + flight.DirectionX * runLength;
        var ey = flight.OriginYMeters + flight.DirectionY * runLength;
        var halfWidth = flight.WidthMeters + LandingMarginMeters;
        var px = -flight.DirectionY * halfWidth;
        var py = flight.DirectionX * halfWidth;
        var xs = new[]
        {
            flight.OriginXMeters + px,
            flight.OriginXMeters - px,
            ex + px,
            ex - px,
        };
        var ys = new[]
        {
            flight.OriginYMeters + py,
            flight.OriginYMeters - py,
            ey + py,
            ey - py,
        };
        box = new Box(xs.Min() - LandingMarginMeters, ys.Min() - LandingMarginMeters,
            xs.Max() + LandingMarginMeters, ys.Max() + LandingMarginMeters);
        return true;
    }

    /// <summary>
    /// Bounds only the flight corners, landings excluded, and returns false when the stair has no
    /// flights.
    /// </summary>
    private static bool TryStairBox(CreateStairCommand stair, out Box box)
    {
        box = default;
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var any = false;
        foreach (var flight in stair.Flights)
        {
            foreach (var (cx, cy) in FlightCorners(flight))
            {
                any = true;
                minX = Math.Min(minX, cx);
                minY = Math.Min(minY, cy);
                maxX = Math.Max(maxX, cx);
                maxY = Math.Max(maxY, cy);
            }
        }

        if (!any)
        {
            return false;
        }

        box = new Box(minX - FootprintMarginMeters, minY - FootprintMarginMeters, maxX + FootprintMarginMeters,
            maxY + FootprintMarginMeters);
        return true;
    }

    /// <summary>
    /// Curved flights yield two opposite corners of the square enclosing the arc; straight flights
    /// yield four corners offset by the full width on each side of the run line.
    /// </summary>
    private static IEnumerable<(double X, double Y)> FlightCorners(StairFlightData flight)
    {
        if (!flight.IsStraight)
        {
            var r = flight.InnerRadiusMeters + flight.WidthMeters;
            yield return (flight.CenterXMeters - r, flight.CenterYMeters - r);
            yield return (flight.CenterXMeters + r, flight.CenterYMeters + r);
            yield break;
        }

        var runLength = flight.RiserCount * flight.TreadDepthMeters;
        var ex = flight.OriginXMeters + flight.DirectionX * runLength;
        var ey = flight.OriginYMeters + flight.DirectionY * runLength;
        var halfWidth = flight.WidthMeters;
        var px = -flight.DirectionY * halfWidth;
        var py = flight.DirectionX * halfWidth;
        yield return (flight.OriginXMeters + px, flight.OriginYMeters + py);
        yield return (flight.OriginXMeters - px, flight.OriginYMeters - py);
        yield return (ex + px, ey + py);
        yield return (ex - px, ey - py);
    }

    /// <summary>
    /// Plan-only bounds of the path; Z is ignored, and a null or empty path returns false.
    /// </summary>
    private static bool TryPathBox(IReadOnlyList<PointXYZ> path, out Box box)
    {
        box = default;
        if (path == null || path.Count == 0)
        {
            return false;
        }

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var point in path)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        box = new Box(minX, minY, maxX, maxY);
        return true;
    }

    /// <summary>
    /// Axis-aligned rectangle in plan, in meters.
    /// </summary>
    private readonly record struct Box(double MinX, double MinY, double MaxX, double MaxY);
}
