namespace RevitAddin.Core;

/// <summary>
/// Per-element verdicts projected onto the shared field compare, handed to the addin's host
/// adapters. Each element kind lists the fields that it can only change by a rebuild. What a
/// rebuild loses is listed on <see cref="RebuildLoses"/>, because a live rebuild gives the
/// element a new Revit id.
/// </summary>
public static partial class ElementUpdatePlan
{
    /// <summary>
    /// The flights against the live [StairRun] rows. The live runs are read only when the design's
    /// flights differ from the last written ones, or when rebuilding. The written flights' residue
    /// (every field outside the slab runs) must also equal the design's. The runs are put in flight
    /// order and compared first with the design's runs, then with the written ones.
    /// </summary>
    private static FieldDecision FlightsField(
        CreateStairCommand target,
        CreateStairCommand written,
        UpdateContext context,
        IReadOnlyList<StairRunReading> runs,
        bool rebuilding)
    {
        var built = FlightsBuiltBy(target);
        // The cast makes last a nullable struct, so a missing written command gives null rather
        // than an empty default.
        var last = written is null ? null : (BuiltFlights?)FlightsBuiltBy(written);
        // With no written command, the commands never count as the same, so the live runs may be
        // read.
        var sameCommand = last is not null && SameFlights(built, last.Value);

        // The live runs are read only when the commands differ or a rebuild is under way, and only
        // when the written residue equals the design's. Otherwise ordered stays null and the field
        // reads as Unreadable, because a difference outside the slab runs cannot be judged from
        // run rows alone.
        var ordered = (!sameCommand || rebuilding) && last is not null
            && written is not null && runs != null
            && last.Value.Residue.SequenceEqual(built.Residue)
                ? LiveRunsInFlightOrder(runs, written, target)
                : null;
        // The design is checked before the written state, so a model that already matches the
        // design counts as Design even when it also matches the last write. The last! is safe
        // because ordered is non-null only when last is.
        var match = ordered == null
            ? FieldMatch.Unreadable
            : SameRuns(ordered, built.Runs)
                ? FieldMatch.Design
                : SameRuns(ordered, last!.Value.Runs) ? FieldMatch.OtherAppStamp : FieldMatch.Drift;

        return new FieldDecision(ElementField.Flights,
            Verdict(match, sameCommand, false, context.Intent),
            InPlace(ElementField.Flights, StairRebuildOnly));
    }

    /// <summary>
    /// The landing rings against the live [StairLanding] rows. The live landings are read only when
    /// the design's landings differ from the last written ones, or when rebuilding. The landing-type
    /// thickness must also be unchanged, or the live one must be readable. Both sides run through
    /// the module's short-curve cleanup. A thickness that both the live reading and the command
    /// state must agree.
    /// </summary>
    private static FieldDecision LandingsField(
        CreateStairCommand target,
        CreateStairCommand written,
        UpdateContext context,
        StairLive live,
        bool rebuilding)
    {
        // Nullable.Equals treats two absent thicknesses as equal. With no written command the
        // thickness never counts as the same.
        var sameThickness = written is not null
            && Nullable.Equals(LandingTypeThickness(written), LandingTypeThickness(target));
        var sameCommand = written is not null && sameThickness
            && SameLandings(LandingsBuiltBy(target, null), LandingsBuiltBy(written, null));
        // When the thickness changed, the live landings can only be judged if the live type
        // thickness is known.
        var readable = (!sameCommand || rebuilding)
            && (sameThickness || live.LandingTypeThicknessMeters.HasValue);
        // A null live landing list leaves last null, which reads as Unreadable.
        var last = readable
            ? live.Landings?.Select(landing => new LandingOnStair(
                landing.RingFeet, landing.ElevationMeters)).ToList()
            : null;
        // Both command sides are cleaned with the live sketch tolerance, so they match rings the
        // writer already cleaned. The command-level check at 64 passes null and compares the rings
        // uncleaned.
        var match = last == null
            ? FieldMatch.Unreadable
            : SameLandings(last, LandingsBuiltBy(target, live.ShortCurveToleranceFeet)) && HoldsThickness(live, target)
                ? FieldMatch.Design
                : written is not null
                    && SameLandings(last, LandingsBuiltBy(written, live.ShortCurveToleranceFeet))
                    && HoldsThickness(live, written)
                        ? FieldMatch.OtherAppStamp
                        : FieldMatch.Drift;
        return new FieldDecision(ElementField.Landings,
            Verdict(match, sameCommand, false, context.Intent),
            InPlace(ElementField.Landings, StairRebuildOnly));
    }

    /// <summary>
    /// The flights the writer builds for a command. Each straight flight gives its slab run, and
    /// every flight gives a shape residue beside it. For a slab run, the residue clears the layout
    /// and the levels. For any other flight, the residue keeps the layout and states the foot as a
    /// level relation. Every residue carries its stated top level as a level relation.
    /// </summary>
    private static BuiltFlights FlightsBuiltBy(CreateStairCommand command)
    {
        var runs = new List<StairFlightData>();
        var shape = new List<FlightShape>();
        foreach (var flight in command.Flights)
        {
            var top = flight.TopLevelElevationMeters is { } authored
                ? (StairLevelOf?)LevelOf(authored, command)
                : null;
            if (RunOf(flight, command.BaseLevelElevationMeters) is { } run)
            {
                runs.Add(run);
                // The layout fields and Identity are zeroed so that the residue compares only what
                // the slab run does not capture. A change in naming alone then never reads as a
                // shape change.
                shape.Add(new FlightShape(
                    flight with { OriginXMeters = 0, OriginYMeters = 0, OriginZMeters = 0,
                        DirectionX = 0, DirectionY = 0, WidthMeters = 0, TreadDepthMeters = 0,
                        RiserCount = 0, BaseLevelElevationMeters = 0, TopLevelElevationMeters = null,
                        Identity = null },
                    default, top));
            }
            else
            {
                // A non-straight flight keeps its layout in the residue. Its base is stated as a
                // level relation rather than raw metres, so a shift in the stair base with the
                // same level relation compares equal.
                shape.Add(new FlightShape(
                    flight with { BaseLevelElevationMeters = 0, TopLevelElevationMeters = null, Identity = null },
                    LevelOf(flight.BaseLevelElevationMeters, command), top));
            }
        }
        return new BuiltFlights(runs, shape);
    }

    /// <summary>The straight flight's slab layout, or <c>null</c>.</summary>
    private static StairFlightData? RunOf(StairFlightData flight, double stairBaseMeters)
    {
        // A curved flight or one with zero or negative risers yields no slab run and is compared
        // only through its residue.
        if (!flight.IsStraight || flight.RiserCount <= 0)
        {
            return null;
        }

        // The flight base is passed relative to the stair base. For example, a flight base of 3.0
        // m on a stair base of 1.0 m lays out at 2.0 m.
        return StairRunLayout.FlightOf(
            StairRunLayout.StraightRun(
                flight.DirectionX, flight.DirectionY,
                flight.OriginXMeters, flight.OriginYMeters, flight.WidthMeters,
                flight.BaseLevelElevationMeters - stairBaseMeters, flight.OriginZMeters,
                flight.TreadDepthMeters, flight.RiserCount),
            flight.RiserCount, 0.0);
    }

    /// <summary>
    /// The recollected rows in flight order, or <c>null</c> in three cases. The first is when some
    /// row has no layout. The second is when a written flight names no single stamped run. The
    /// third is when two flights name the same run. A written flight finds its run by its written
    /// source name, or else by the design flight's name at the same index. Runs that no flight
    /// names follow, as recollected.
    /// </summary>
    private static IReadOnlyList<StairFlightData>? LiveRunsInFlightOrder(
        IReadOnlyList<StairRunReading> runs,
        CreateStairCommand written,
        CreateStairCommand design)
    {
        // Every live row must rebuild into a layout. One unreadable row voids the whole order
        // rather than leaving a gap that would shift indices.
        var rebuilt = runs.Select(run => StairRunLayout.FlightOf(run.LayoutFeet, run.RiserCount, 0.0)).ToList();
        if (rebuilt.Any(run => run is null))
        {
            return null;
        }

        var writtenFlights = RunFlightsOf(written);
        // With one written slab run and one live run, no name matching is needed, and the run is
        // taken whatever its stamp says.
        if (writtenFlights.Count == 1 && runs.Count == 1)
        {
            return [rebuilt[0]!.Value];
        }

        var designFlights = RunFlightsOf(design);
        // Only stamp names carried by exactly one run are indexed. A name shared by two runs drops
        // out, so a flight naming it finds nothing and the whole order becomes null.
        var designIndexByStamp = runs
            .Select((run, index) => (Name: run.StampSourceName, index))
            .Where(pair => pair.Name is { Length: > 0 })
            .GroupBy(pair => pair.Name!, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().index, StringComparer.Ordinal);

        var ordered = new List<StairFlightData>();
        var taken = new HashSet<int>();
        for (var flight = 0; flight < writtenFlights.Count; flight++)
        {
            var writtenSource = writtenFlights[flight]?.Identity?.Binding.SourceName;
            // The design name is used only when both commands lay out the same number of slab
            // runs, so that index flight means the same flight on both sides.
            var designSource = designFlights.Count == writtenFlights.Count
                ? designFlights[flight]?.Identity?.Binding.SourceName
                : null;
            int index;
            // The written flight's own source name is tried first. The design flight's name at the
            // same index is only a fallback.
            if (writtenSource is not null && designIndexByStamp.TryGetValue(writtenSource, out index)
                || designSource is not null && designIndexByStamp.TryGetValue(designSource, out index))
            {
                // Two flights resolving to one run make the order ambiguous, so no order is
                // returned.
                if (!taken.Add(index))
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
            ordered.Add(rebuilt[index]!.Value);
        }

        // Unclaimed runs are appended in recollected order. Any extra run then fails the count
        // check in SameRuns and reads as Drift.
        ordered.AddRange(rebuilt.Where((_, index) => !taken.Contains(index)).Select(run => run!.Value));
        return ordered;
    }

    /// <summary>The command's flights that the writer lays out as slab runs, in flight order.</summary>
    private static List<StairFlightData?> RunFlightsOf(CreateStairCommand command) =>
        command.Flights
            .Where(flight => RunOf(flight, command.BaseLevelElevationMeters) is not null)
            .Select(flight => (StairFlightData?)flight)
            .ToList();

    /// <summary>
    /// Whether two sets of built flights agree: first the slab runs in turn, then the shapes beside them.
    /// </summary>
    private static bool SameFlights(BuiltFlights command, BuiltFlights stamp) =>
        SameRuns(command.Runs, stamp.Runs) && command.Residue.SequenceEqual(stamp.Residue);

    /// <summary>Whether two flights' slab runs agree, in turn.</summary>
    private static bool SameRuns(IReadOnlyList<StairFlightData> a, IReadOnlyList<StairFlightData> b) =>
        a.Count == b.Count && a.Zip(b).All(pair => SameRun(pair.First, pair.Second));

    /// <summary>
    /// Direction is not compared directly. It is covered through the end point, which for a single
    /// riser equals the origin.
    /// </summary>
    private static bool SameRun(StairFlightData a, StairFlightData b) =>
        a.RiserCount == b.RiserCount
        && RevitLengthUnits.SameLengthMeters(a.OriginXMeters, b.OriginXMeters)
        && RevitLengthUnits.SameLengthMeters(a.OriginYMeters, b.OriginYMeters)
        && RevitLengthUnits.SameLengthMeters(a.OriginZMeters, b.OriginZMeters)
        && RevitLengthUnits.SameLengthMeters(a.WidthMeters, b.WidthMeters)
        && RevitLengthUnits.SameLengthMeters(a.TreadDepthMeters, b.TreadDepthMeters)
        && RevitLengthUnits.SameLengthMeters(RunEndX(a), RunEndX(b))
        && RevitLengthUnits.SameLengthMeters(RunEndY(a), RunEndY(b));

    /// <summary>
    /// The end is the centre of the last tread. For example, origin 0, direction 1, tread 0.28 m
    /// and 10 risers give 0.28 × 9 = 2.52 m.
    /// </summary>
    private static double RunEndX(StairFlightData run) =>
        run.OriginXMeters + run.DirectionX * run.TreadDepthMeters * (run.RiserCount - 1);

    private static double RunEndY(StairFlightData run) =>
        run.OriginYMeters + run.DirectionY * run.TreadDepthMeters * (run.RiserCount - 1);

    /// <summary>
    /// The landings the writer builds for a command. These are the buildable boundaries with their
    /// levels above the stair base. A landing is left out when it sits less than half a riser above
    /// the base or when its ring cannot be built. When a cleanup tolerance is given, each ring runs
    /// through the same cleanup the writer applied.
    /// </summary>
    private static IReadOnlyList<LandingOnStair> LandingsBuiltBy(CreateStairCommand command, double? cleanedWith)
    {
        // Only positive riser counts are summed. For example, a base at 0, a top at 3.0 m and 18
        // risers give a half riser of 3.0 / 18 / 2 ≈ 0.083 m. With no risers the threshold is 0,
        // so every landing at or above the base stays.
        var risers = command.Flights.Where(flight => flight.RiserCount > 0).Sum(flight => flight.RiserCount);
        // The half-riser threshold derives from the command's levels over its actual risers.
        var halfRiserMeters = risers > 0
            ? (command.TopLevelElevationMeters - command.BaseLevelElevationMeters) / risers / 2.0
            : 0.0;
        // Levels are kept relative to the stair base, which matches how the live landing
        // elevations are compared.
        return command.Landings
            .Where(landing => landing.HasBuildableBoundary
                && landing.LevelElevationMeters - command.BaseLevelElevationMeters >= halfRiserMeters)
            .Select(landing => (
                Ring: RingFeet(landing.BoundaryMeters, cleanedWith),
                Level: landing.LevelElevationMeters - command.BaseLevelElevationMeters))
            .Where(landing => landing.Ring is not null)
            .Select(landing => new LandingOnStair(landing.Ring!, landing.Level))
            .ToList();
    }

    /// <summary>
    /// A landing boundary in feet. When a tolerance is given, it runs through the writer's cleanup.
    /// </summary>
    /// <param name="cleanedWith">the cleanup tolerance in feet, if any</param>
    private static IReadOnlyList<PointXYZ>? RingFeet(IReadOnlyList<PointXY> boundaryMeters, double? cleanedWith) =>
        cleanedWith is not { } tolerance
            ? boundaryMeters.Select(point =>
                new PointXYZ(RevitLengthUnits.ToFeet(point.X), RevitLengthUnits.ToFeet(point.Y), 0.0)).ToList()
            : CleanedRingFeet(boundaryMeters, tolerance);

    /// <summary>
    /// Whether the live landing type's thickness matches the command's. This holds as well when
    /// either side states no thickness.
    /// </summary>
    private static bool HoldsThickness(StairLive live, CreateStairCommand command) =>
        live.LandingTypeThicknessMeters is not { } liveThickness
        || LandingTypeThickness(command) is not { } commandThickness
        || RevitLengthUnits.SameLengthMeters(liveThickness, commandThickness);

    /// <summary>The landing thickness, when a landing states one.</summary>
    private static double? LandingTypeThickness(CreateStairCommand command) =>
        StairTypeParamPlan.LandingThicknessMeters(command.Landings);

    /// <summary>
    /// Whether the two landing sets agree one for one, in any order. Each landing must match an
    /// untaken landing of the other set at the same level and with the same plan ring.
    /// </summary>
    private static bool SameLandings(IReadOnlyList<LandingOnStair> a, IReadOnlyList<LandingOnStair> b)
    {
        // A count mismatch fails at once, before any pairing.
        if (a.Count != b.Count)
        {
            return false;
        }

        var taken = new HashSet<int>();
        foreach (var landing in a)
        {
            // Matching is one-to-one: each taken index is excluded, so duplicated landings must be
            // matched by the same number of landings. The -1 default marks no match.
            var match = Enumerable.Range(0, b.Count).FirstOrDefault(index =>
                !taken.Contains(index)
                && RevitLengthUnits.SameLengthMeters(landing.ElevationMeters, b[index].ElevationMeters)
                && SamePlanRing(landing.RingFeet, b[index].RingFeet), -1);
            if (match < 0)
            {
                return false;
            }
            taken.Add(match);
        }
        return true;
    }

    /// <summary>
    /// Toposolid base-offset verdict. It compares the authored offset with the live one and is
    /// readable only when a live offset is read.
    /// </summary>
    public static FieldVerdict ToposolidOffsetVerdict(
        CreateToposolidCommand target, UpdateContext context, double? liveOffsetMeters) =>
        Compare(ElementField.BaseOffset, target, context, liveOffsetMeters is not null,
            liveOffsetMeters, command => command.BaseOffsetMeters,
            SameLength, true, true)
            .Verdict;

    /// <summary>
    /// Toposolid boundary verdict. It compares the command's boundary, cleaned with the live
    /// sketch's short-curve tolerance, with the live ring. It is unreadable when no live ring is read.
    /// </summary>
    public static FieldVerdict ToposolidBoundaryVerdict(
        CreateToposolidCommand target,
        UpdateContext context,
        IReadOnlyList<PointXYZ>? liveRingFeet,
        double shortCurveToleranceFeet) =>
        liveRingFeet is null
            ? FieldVerdict.KeepUnreadable
            : Compare(ElementField.Sketch, target, context, true, liveRingFeet,
                command => CleanedRingFeet(command.BoundaryMeters, shortCurveToleranceFeet), SamePlanRing, true, true).Verdict;

    /// <summary>
    /// Toposolid relief verdict. It compares the command's relief points at the live level with
    /// the live points as vertex sets.
    /// </summary>
    public static FieldVerdict ToposolidReliefVerdict(
        CreateToposolidCommand target,
        UpdateContext context,
        IReadOnlyList<PointXYZ>? liveReliefFeet,
        double liveLevelElevationFeet) =>
        Compare(ElementField.Sketch, target, context, true, liveReliefFeet,
                command => ToposolidRelief.ToFeetPoints(command, liveLevelElevationFeet),
                (live, built) => ToposolidUpdate.VertexSetMatches(live, built, RevitLengthUnits.NoOpToleranceFeet), true, true)
            .Verdict;

    /// <summary>The pad ring in world feet.</summary>
    private static IReadOnlyList<PointXYZ> PadRingFeet(CreateWindowWellCommand command) =>
        [.. command.PadCornersMeters().Select(corner => new PointXYZ(
            RevitLengthUnits.ToFeet(corner.X), RevitLengthUnits.ToFeet(corner.Y), 0))];

    /// <summary>The statement body of the command's own level.</summary>
    private static LevelStatement Statement(CreateWindowWellCommand command) =>
        new(command.LevelName, command.LevelElevationMeters);

    /// <summary>
    /// Instance structural material verdict. It is converged in three cases: there is no target,
    /// the type field writes, or the live material already holds the target. Otherwise the live
    /// material is matched against the last written one.
    /// </summary>
    private static FieldDecision InstanceStructuralMaterialField(
        FramingMaterial? target, FramingMaterial? written, StructuralMaterialLive live,
        PlacedTypeRecord stamp, FieldDecision type, WriteIntent intent)
    {
        // A null live reading never holds the target, so it falls through to the writability
        // check.
        if (target is null || type.Verdict == FieldVerdict.Write || live?.Holds(target) == true)
        {
            return new FieldDecision(ElementField.StructuralMaterial, FieldVerdict.Converged);
        }

        // A missing or non-writable live material reads as Unreadable.
        var match = live is not { Writable: true } ? FieldMatch.Unreadable
            : live.IsLastWritten(written, stamp) ? FieldMatch.OtherAppStamp : FieldMatch.Drift;
        // The command counts as unchanged only when the target equals the last written material.
        return new FieldDecision(ElementField.StructuralMaterial,
            Verdict(match, (target.Equals(written)), false, intent));
    }

    /// <summary>
    /// Each table names the fields that force a rebuild for that element kind. An empty table names
    /// none.
    /// </summary>
    private static readonly ElementField[] CeilingRebuildOnly = [];
    private static readonly ElementField[] ColumnRebuildOnly = [ElementField.Kind];
    private static readonly ElementField[] CoveringRebuildOnly = [ElementField.Kind, ElementField.Host, ElementField.Level];
    private static readonly ElementField[] CurtainWallRebuildOnly = [];
    private static readonly ElementField[] ElevatorRebuildOnly = [];
    private static readonly ElementField[] FamilyRebuildOnly = [ElementField.Host];
    private static readonly ElementField[] FootingPadRebuildOnly = [ElementField.Kind];
    private static readonly ElementField[] FootingStripRebuildOnly = [ElementField.Kind, ElementField.Host];
    private static readonly ElementField[] FramingRebuildOnly = [ElementField.Kind];
    private static readonly ElementField[] MepCurveRebuildOnly = [ElementField.Network];
    private static readonly ElementField[] DuctRebuildOnly = [ElementField.Kind, ElementField.Network];
    private static readonly ElementField[] OpeningRebuildOnly = [ElementField.Kind, ElementField.Host];
    private static readonly ElementField[] RailingRebuildOnly = [ElementField.Level];

    /// <summary>What a rebuild loses: the element gets a new Revit id.</summary>
    public static IReadOnlyList<string> RebuildLoses { get; } = ["ElementId"];

    private static readonly ElementField[] RoofRebuildOnly = [ElementField.Sketch];
    private static readonly ElementField[] RoomSeparatorRebuildOnly = [ElementField.Level];
    private static readonly ElementField[] SlabOpeningRebuildOnly = [ElementField.Host, ElementField.Sketch, ElementField.Extents];
    /// <summary>
    /// Flights and Landings appear here, and FlightsField and LandingsField pass this table for
    /// their own fields.
    /// </summary>
    private static readonly ElementField[] StairRebuildOnly = [ElementField.Climb, ElementField.Flights, ElementField.Landings, ElementField.Rails];
    private static readonly ElementField[] WindowWellRebuildOnly = [];

    /// <summary>A field's verdict, and whether it can be applied in place.</summary>
    private readonly record struct FieldDecision(ElementField Field, FieldVerdict Verdict, bool InPlace = true, bool Defined = true)
    {
        /// <summary>What a retype of this field does to the placed line, when the kind knows it.</summary>
        public FieldEffect? Effect { get; init; }

        /// <summary>Set when a retype that replaces the line marks every field of the kind.</summary>
        public bool TurnReplaces { get; init; }
    }
}
