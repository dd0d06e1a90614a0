
namespace RevitAddin.Core;

/// <summary>
/// Decides, for one design's element that already exists, which of its fields must be written to reach what the designer now asks for and which ones leave well alone.
/// </summary>
public static partial class ElementUpdatePlan
{
    /// <summary>
    /// The angle between two rotations about the vertical, when both were read.
    /// </summary>
    /// <param name="a">One rotation in radians, or <see langword="null"/> when it could not be read.</param>
    /// <param name="b">The other, read the same way.</param>
    /// <returns>
    /// Whether both were read and differ by no more than <see cref="TurnToleranceRadians"/>.
    /// </returns>
    private static bool SameAngle(double? a, double? b)
    {
        // When either rotation is unread the result is false, even when both are, so an unread
        // angle never counts as a match.
        return a is { } x && b is { } y && Math.Abs(PlanRotation.Delta(x, y)) <= TurnToleranceRadians;
    }

    /// <summary>
    /// The level's elevation in meters, or null when no level with that id is among those that could be tried.
    /// </summary>
    /// <param name="levels">Every resolvable level among those that could be tried, in any order.</param>
    /// <param name="levelId">The level's identifier, or null for a host that is no level at all.</param>
    /// <returns>The first such id's elevation, or null when none.</returns>
    private static double? LevelElevationMetersOf(IReadOnlyList<LevelCandidate> levels, long? levelId)
    {
        // The cast to double? makes a missing level give null rather than 0.0, which would read as
        // a real elevation. If an id repeats, the first level wins.
        return levels.Where(level => level.Id == levelId).Select(level => (double?)RevitLengthUnits.ToMeters(level.ElevationFeet)).FirstOrDefault();
    }

    /// <summary>
    /// The flat path segments a railing request describes.
    /// </summary>
    /// <param name="command">The railing request.</param>
    /// <param name="shortCurveToleranceFeet">The shortest curve the path may keep.</param>
    private static IReadOnlyList<RailingSegment> PlanPath(CreateRailingCommand command, double shortCurveToleranceFeet)
    {
        // The path is built at elevation 0.0, so it does not depend on the base level's height.
        return RailingPath.BuildFlatSegments(command.PathSegmentsMeters, 0.0, shortCurveToleranceFeet);
    }

    private static RailingTypeRequest RailingTypeOf(CreateRailingCommand command)
    {
        return new(command.FamilyTypeKey, command.RailingKind, command.HeightMeters, command.GripDiameterMeters, command.BalusterSpacingMeters);
    }

    /// <summary>
    /// A designer's statement of the level as a whole, from what any one of them carries.
    /// </summary>
    /// <param name="command">The request the level is stated in.</param>
    /// <returns>Its name and elevation.</returns>
    private static LevelStatement Statement(CreateRailingCommand command)
    {
        return new(command.BaseLevelName, command.BaseElevationMeters);
    }

    /// <summary>
    /// For each element kind, how an update treats it and which fields can only be changed by rebuilding the element.
    /// </summary>
    public static IReadOnlyList<KindRebuildRule> Rules =>
    [
        new("BeamInstance", "beam", RebuildRule.ByField, FramingRebuildOnly),
        new("CableTrayInstance", "cable_tray", RebuildRule.ByField, MepCurveRebuildOnly),
        new("CeilingInstance", "ceiling", RebuildRule.ByField, CeilingRebuildOnly),
        new("ColumnInstance", "column", RebuildRule.ByField, ColumnRebuildOnly),
        new("CoveringInstance", "covering", RebuildRule.ByField, CoveringRebuildOnly),
        new("ConduitInstance", "conduit", RebuildRule.ByField, MepCurveRebuildOnly),
        new("CurtainWallInstance", "curtain_wall", RebuildRule.ByField, CurtainWallRebuildOnly),
        new("DoorInstance", "door", RebuildRule.ByField, OpeningRebuildOnly),
        new("DuctInstance", "duct", RebuildRule.ByField, DuctRebuildOnly),
        new("ElevatorInstance", "elevator", RebuildRule.ByField, ElevatorRebuildOnly),
        new("FamilyInstance", "family", RebuildRule.ByField, FamilyRebuildOnly),
        new("FloorInstance", "floor", RebuildRule.Conditional, []),
        new("FootingInstance", "footing", RebuildRule.ByField, [.. FootingPadRebuildOnly.Union(FootingStripRebuildOnly)]),
        new("Grid", "grid", RebuildRule.Never, []),
        new("MemberInstance", "member", RebuildRule.ByField, FramingRebuildOnly),
        new("ModelTextInstance", "model_text", RebuildRule.Always, []),
        new("OpeningElement", "slab_opening", RebuildRule.ByField, SlabOpeningRebuildOnly),
        new("PileInstance", "pile", RebuildRule.Always, []),
        new("PipeInstance", "pipe", RebuildRule.ByField, MepCurveRebuildOnly),
        new("RailingInstance", "railing", RebuildRule.ByField, RailingRebuildOnly),
        new("Ramp", "ramp", RebuildRule.Always, []),
        new("RoofInstance", "roof", RebuildRule.ByField, RoofRebuildOnly),
        new("RoomSeparator", "room_separator", RebuildRule.ByField, RoomSeparatorRebuildOnly),
        new("RoomSpace", "room", RebuildRule.Never, []),
        new("Stair", "stair", RebuildRule.ByField, StairRebuildOnly),
        new("ToposolidInstance", "toposolid", RebuildRule.Conditional, []),
        new("WallInstance", "wall", RebuildRule.Never, []),
        new("WindowInstance", "window", RebuildRule.ByField, OpeningRebuildOnly),
        new("WindowWell", "window_well", RebuildRule.ByField, WindowWellRebuildOnly),
    ];

    /// <summary>
    /// The DSL fields that state one element field for one kind.
    /// </summary>
    /// <param name="field">The element field.</param>
    /// <param name="kind">The kind's DSL name.</param>
    /// <returns>The names of the DSL fields, possibly none.</returns>
    public static IReadOnlyList<string> DslFields(ElementField field, string kind)
    {
        // Arms are tried in order, so the kind-specific arms must stay above the Section and
        // Insulation wildcards. Door, beam, window and member have no DSL field for Kind. Any pair
        // not listed falls back to the field's own name.
        return (field, kind) switch
        {
            (ElementField.Kind, "door" or "beam" or "window" or "member") => [],
            (ElementField.Kind, "covering") => ["wall_patch"],
            (ElementField.Kind, "duct" or "pipe" or "cable_tray" or "conduit") => ["shape"],
            (ElementField.Level, "railing" or "room_separator") => ["base_level"],
            (ElementField.Sketch, "slab_opening") => ["profile", "origin", "width", "depth"],
            (ElementField.Extents, "slab_opening") => ["origin", "width", "height"],
            (ElementField.Climb, "stair") => ["base_level", "top_level"],
            (ElementField.Flights, "stair") => ["flights", "shape", "origin", "direction", "handedness", "width", "flight_widths", "tread_depth", "riser_count", "riser_splits", "target_riser_height", "inner_radius", "sweep_angle", "well_gap"],
            (ElementField.Landings, "stair") => ["landings", "landing_depth"],
            (ElementField.Rails, "stair") => ["derive_rails", "rails_built_with_stair", "guard_height", "handrail_height"],
            (ElementField.Section, _) => ["diameter", "width", "height"],
            (ElementField.Insulation, _) => ["insulation_thickness", "lining_thickness"],
            _ => [FieldName(field, kind)],
        };
    }

    /// <summary>
    /// Whether a field can be changed on the element as it stands, rather than only by rebuilding it.
    /// </summary>
    private static bool InPlace(ElementField field, ElementField[] rebuildOnly)
    {
        // A field not in the list, or any field when the list is empty, can change in place.
        return !rebuildOnly.Contains(field);
    }

    /// <summary>
    /// A designer's statement of a roof's level, from what the request carries.
    /// </summary>
    private static LevelStatement Statement(CreateRoofCommand command)
    {
        return new(command.LevelName, command.LevelElevationMeters);
    }

    /// <summary>
    /// The decisions for a room-separator the designer changed.
    /// </summary>
    /// <param name="target">What the designer now asks.</param>
    /// <param name="context">What the board knows of this element's history, and whose edits it is reading.</param>
    /// <param name="live">What the model actually holds.</param>
    /// <returns>The decision for the kind.</returns>
    private static KindDecision RoomSeparator(
        CreateRoomSeparatorCommand target,
        UpdateContext context,
        RoomSeparatorLive live)
    {
        // This is null when there was no earlier write or it was for another kind, and the written
        // side is then taken as unknown.
        var written = context.LastWritten as CreateRoomSeparatorCommand;
        var (level, _) = LevelField(target.SourceName, "room separator", "Level", Statement(target), written is null ? null : Statement(written), live.LevelId, live.Levels, context, ElementField.Level, other: true, inPlace: true);
        // The level's InPlace comes from the kind's rebuild-only list, replacing the flag passed
        // to LevelField. There are no child decisions.
        return new KindDecision([
                level with { InPlace = InPlace(ElementField.Level, RoomSeparatorRebuildOnly) },
                LineField(
                    LocationLineRule.RoomSeparator,
                    live.PlanAxisFeet,
                    PlanLineOf(target),
                    written is null ? null : PlanLineOf(written),
                    context)
            ],
            []);
    }

    /// <summary>
    /// The horizontal coordinates of one of these, in the environment's own units.
    /// </summary>
    private static ElementAxis? PlanLineOf(CreateRoomSeparatorCommand command)
    {
        return RoomSeparatorGeometry.PlanAxis(command);
    }

    /// <summary>
    /// The statement of one of these lines' reference level, from what any one of them carries.
    /// </summary>
    private static LevelStatement Statement(CreateRoomSeparatorCommand command)
    {
        return new(command.BaseLevelName, command.BaseElevationMeters);
    }

    /// <summary>
    /// Whether the level a request names is the one the host stands on.
    /// </summary>
    /// <param name="target">The opening's request.</param>
    /// <param name="live">What the model holds.</param>
    /// <returns>Whether the host's reference level is the one the request names; false when the opening cuts a wall or either level cannot be resolved.</returns>
    private static bool HostStandsOnTheDesignsLevel(CreateSlabOpeningCommand target, SlabOpeningLive live)
    {
        // A wall cut returns false before anything else. The host id, the level list and the
        // resolved level must all be present.
        if (!live.CutsWall && live.HostLevelId is { } host && live.Levels is { } levels && LevelOf(target).ResolveIn(levels) is { } here)
        {
            return here.Id == host;
        }

        return false;
    }

    /// <summary>
    /// The profile that was asked for, as the sequence the spot writer hands the sketch.
    /// </summary>
    /// <param name="command">The request from the designer.</param>
    /// <param name="shortCurveToleranceFeet">The shortest edge the profile may keep.</param>
    private static IReadOnlyList<PointXYZ>? SlabOpeningRingFeet(
        CreateSlabOpeningCommand command,
        double shortCurveToleranceFeet)
    {
        var ring = SlabOpeningProfile.RingFeet(command, shortCurveToleranceFeet);
        // Z is set to 0 so the ring carries plan position only. A null ring stays null.
        return ring?.Vertices.Select(vertex => new PointXYZ(vertex.X, vertex.Y, 0)).ToList();
    }

    /// <summary>
    /// The decision on one of these's own extents, when it is a wall cut.
    /// </summary>
    /// <param name="target">What the designer now asks.</param>
    /// <param name="context">The designer's intent and the field's so-far trail.</param>
    /// <param name="cut">The hosting face read in feet, or null when the host is not a wall, could not be read, or none was found among those that could be tried.</param>
    /// <param name="unchangedSinceAccepted">
    /// Whether the host is one the committed design made and the same host the request still names.
    /// </param>
    private static FieldDecision WallCutExtents(
        CreateSlabOpeningCommand target,
        UpdateContext context,
        WallCutFeet? cut,
        bool unchangedSinceAccepted)
    {
        // With no face read, the request fields are compared as a whole cut against a default live
        // value, and the field can only change by rebuilding.
        if (cut is null)
        {
            return Compare(ElementField.Extents, target, context, liveDefined: false, default, WallCutOf, SameWallCut, inPlace: false, rebuildOnly: InPlace(ElementField.Extents, SlabOpeningRebuildOnly));
        }

        var live = SpanOf(cut);
        var size = WallCutSize(target, context, live);
        // This re-decides the size as though nothing was recorded and Revit shows the last write.
        // It applies only when the host is unchanged and the width and bottom still match the last
        // write, so a height-only difference then no longer reads as a person's edit.
        if (size.Verdict == FieldVerdict.KeepPersons && unchangedSinceAccepted && OnlyItsHeightLeftTheLastWrite(context, cut, live))
        {
            size = WallCutSize(target, new(context.Intent, null) { RevitShowsLastWrite = true }, live);
        }

        // The requested span is measured on the same live face, so it can be compared directly
        // with live.
        var wanted = SpanOf(target, cut);
        // With human-originated intent this is always true. Otherwise, with no earlier write of
        // this kind, it is true only when Revit shows the last write, and null when that is
        // unknown. With an earlier write, it is true when the request puts the opening somewhere
        // other than the last written place.
        bool? placedAsWritten = context.Intent != WriteIntent.HumanOriginated
            ? context.LastWritten is not CreateSlabOpeningCommand written
                ? context.RevitShowsLastWrite ? true : null
                : !SamePlace(wanted, SpanOf(written, cut))
            : true;
        // A keep verdict from the size check always wins. If the model already has the opening
        // where the request wants it, the size verdict stands. Otherwise the place decides: a
        // place the request moved is written, and a place that moved only in the model is kept.
        var verdict = size.Verdict is FieldVerdict.KeepPersons or FieldVerdict.KeepUnreadable ? size.Verdict
            : SamePlace(live, wanted) ? size.Verdict
            : placedAsWritten is true ? FieldVerdict.Write
            : placedAsWritten is false ? size.Verdict == FieldVerdict.Write ? FieldVerdict.KeepPersons : FieldVerdict.KeepUnreadable
            : FieldVerdict.KeepUnreadable;
        return new(ElementField.Extents, verdict, InPlace(ElementField.Extents, SlabOpeningRebuildOnly));
    }

    private static bool OnlyItsHeightLeftTheLastWrite(UpdateContext context, WallCutFeet cut, WallCutSpan live)
    {
        // Height is left out on purpose, so a difference in height alone still passes.
        return context.LastWritten is CreateSlabOpeningCommand written
            && SpanOf(written, cut) is var last
            && SameLength(live.Width, last.Width)
            && SameLength(live.BottomMeters, last.BottomMeters);
    }

    private static FieldDecision WallCutSize(CreateSlabOpeningCommand target, UpdateContext context, WallCutSpan live)
    {
        // Width and height are compared together, both in meters, with the length tolerance.
        return Compare(
            ElementField.Extents,
            target,
            context,
            liveDefined: true,
            (live.Width, live.Height),
            command => (command.WidthMeters, command.HeightMeters),
            (a, b) => SameLength(a.Item1, b.Item1) && SameLength(a.Item2, b.Item2),
            inPlace: false,
            rebuildOnly: InPlace(ElementField.Extents, SlabOpeningRebuildOnly));
    }

    private static WallCutSpan SpanOf(WallCutFeet cut)
    {
        // Corners are read in feet and converted first, so every span compared here is in meters.
        return SpanOf(Meters(cut.CornerA), Meters(cut.CornerB), cut.AlongX, cut.AlongY);
    }

    /// <summary>
    /// Where the request puts the opening on the given face.
    /// </summary>
    private static WallCutSpan SpanOf(CreateSlabOpeningCommand command, WallCutFeet cut)
    {
        // The request's corners are laid along the live face's own direction, so both spans
        // project onto the same axis and can be compared.
        var (a, b) = ForwardTranslator.WallOpeningCorners(command.OriginXMeters, command.OriginYMeters, command.LevelElevationMeters, command.OriginZMeters, command.WidthMeters, command.HeightMeters, cut.AlongX, cut.AlongY);
        return SpanOf(a, b, cut.AlongX, cut.AlongY);
    }

    /// <summary>
    /// One span across a face, from its two corners.
    /// </summary>
    private static WallCutSpan SpanOf(PointXYZ a, PointXYZ b, double alongX, double alongY)
    {
        // A direction of near-zero length (1e-9 or less) falls back to the X axis instead of
        // dividing by zero.
        var magnitude = Math.Sqrt((alongX * alongX) + (alongY * alongY));
        var (x, y) = magnitude > 1e-9 ? (alongX / magnitude, alongY / magnitude) : (1.0, 0.0);
        // Both corners are projected onto the unit direction. For example, along (3, 4) gives
        // (0.6, 0.8), and corners (0, 0, 1) and (3, 4, 3.5) project to 0 and 5. That gives middle
        // 2.5, bottom 1, width 5 and height 2.5.
        var first = (a.X * x) + (a.Y * y);
        var second = (b.X * x) + (b.Y * y);
        // Abs and Min make the result the same whichever corner comes first.
        return new((first + second) / 2.0, Math.Min(a.Z, b.Z), Math.Abs(second - first), Math.Abs(b.Z - a.Z));
    }

    /// <summary>
    /// A point read in feet, converted to meters.
    /// </summary>
    private static PointXYZ Meters(PointXYZ feet)
    {
        return new(RevitLengthUnits.ToMeters(feet.X), RevitLengthUnits.ToMeters(feet.Y), RevitLengthUnits.ToMeters(feet.Z));
    }

    /// <summary>
    /// Whether two readings of a face put its middle and its lower end at the same place.
    /// </summary>
    private static bool SamePlace(WallCutSpan a, WallCutSpan b)
    {
        // Only position is compared; width and height are judged by the size check.
        return SameLength(a.MiddleMeters, b.MiddleMeters) && SameLength(a.BottomMeters, b.BottomMeters);
    }

    /// <summary>
    /// The wall cut a request asks for.
    /// </summary>
    private static WallCut WallCutOf(CreateSlabOpeningCommand command)
    {
        return new(command.OriginXMeters, command.OriginYMeters, command.OriginZMeters, command.WidthMeters, command.HeightMeters);
    }

    /// <summary>
    /// Whether two of those are the same cut.
    /// </summary>
    private static bool SameWallCut(WallCut a, WallCut b)
    {
        return SameLength(a.OriginXMeters, b.OriginXMeters)
            && SameLength(a.OriginYMeters, b.OriginYMeters)
            && SameLength(a.SillMeters, b.SillMeters)
            && SameLength(a.WidthMeters, b.WidthMeters)
            && SameLength(a.HeightMeters, b.HeightMeters);
    }

    /// <summary>
    /// A designer's statement of where this opening's level puts it, from anything that can name the level.
    /// </summary>
    private static LevelStatement LevelOf(CreateSlabOpeningCommand command)
    {
        return new(command.LevelName, command.LevelElevationMeters);
    }

    /// <summary>
    /// Whether two statements name the same level.
    /// </summary>
    /// <param name="a">One statement, naming or only the elevation.</param>
    /// <param name="b">The other.</param>
    /// <returns>Whether both name the same level, or, from neither, the same elevation.</returns>
    private static bool SameLevel(LevelStatement a, LevelStatement b)
    {
        // Elevations decide only when neither statement names a level. If one names a level and
        // the other does not, they are never the same.
        return a.Level.IsEmpty && b.Level.IsEmpty
            ? RevitLengthUnits.SameLengthMeters(a.ElevationMeters, b.ElevationMeters)
            : a.Level.Equals(b.Level);
    }

    /// <summary>
    /// The <see cref="ElementField.Rails"/> field's decision, against what the stairs on screen already had.
    /// </summary>
    /// <param name="target">The request from the designer.</param>
    /// <param name="written">What <c>LastWritten</c> says, or null when it is not a stair's.</param>
    /// <param name="context">The designer's intent.</param>
    /// <param name="standAsLeft">
    /// Whether the model's rails stand as they were left, or null when it could not say.
    /// </param>
    /// <param name="rebuilding">The kind is being rebuilt entirely, so the stairs carry their rails across.</param>
    private static FieldDecision RailsField(
        CreateStairCommand target,
        CreateStairCommand? written,
        UpdateContext context,
        bool? standAsLeft,
        bool rebuilding)
    {
        // This is false when there is no earlier stair write or when the rails differ, so a first
        // write never counts as already built.
        var built = written is not null && SameRails(RailsBuiltBy(target), RailsBuiltBy(written));
        // While the rails are unchanged and the stair is not rebuilt, the match is always
        // Uncorroborated. Otherwise an unknown earlier write or standing gives Uncorroborated.
        // Rails standing as left give Matches when unchanged (only reachable while rebuilding), or
        // WriterStates. Rails not standing as left give WritesRequest.
        var match = !built || rebuilding
            ? written is null || standAsLeft is null
                ? FieldMatch.Uncorroborated
                : standAsLeft is true
                    ? built ? FieldMatch.Matches : FieldMatch.WriterStates
                    : FieldMatch.WritesRequest
            : FieldMatch.Uncorroborated;
        // The kind counts as found only when the rails were already built as the request states.
        return new(ElementField.Rails, Verdict(match, built, defined: false, context.Intent), InPlace(ElementField.Rails, StairRebuildOnly));
    }

    /// <summary>
    /// What the stair built for itself, in the form the two sides compare rail for rail.
    /// </summary>
    /// <remarks>
    /// Applied to the request as well as to what was last written, so two commands that intend the same rails compare equal.
    /// </remarks>
    private static BuiltRails RailsBuiltBy(CreateStairCommand command)
    {
        // Rails that are not derived all compare equal, whatever HostedRails holds.
        return command.RailsDerived
            ? new(true, [.. command.HostedRails.Select(rail => OnStair(rail, command))])
            : new(false, []);
    }

    /// <summary>
    /// One rail as it comes off its stair, with an absolute path brought down by the stair's base elevation.
    /// </summary>
    private static RailOnStair OnStair(CreateRailingCommand rail, CreateStairCommand stair)
    {
        // An absolute path is brought down by the stair's base elevation, so it compares as
        // relative to the stair. For example, base 3.0 m and point Z 4.1 m give 1.1 m. A relative
        // path is left as it is.
        var dropMeters = rail.PathElevationIsAbsolute ? stair.BaseLevelElevationMeters : 0d;
        return new(
            rail.SourceName,
            rail.PathMeters.Select(point => new PointXYZ(point.X, point.Y, point.Z - dropMeters)).ToList(),
            rail.HeightMeters,
            rail.BaseOffsetMeters,
            rail.RailingKind,
            rail.GripDiameterMeters,
            rail.FamilyTypeKey,
            rail.BalusterSpacingMeters);
    }

    /// <summary>
    /// Whether two builds laid the same rails down, in the order the writer adds them.
    /// </summary>
    private static bool SameRails(BuiltRails a, BuiltRails b)
    {
        // Order matters, so the same rails listed in a different order count as different.
        return a.Derived == b.Derived
            && a.Rails.Count == b.Rails.Count
            && a.Rails.Zip(b.Rails).All(pair => SameRail(pair.First, pair.Second));
    }

    private static bool SameRail(RailOnStair a, RailOnStair b)
    {
        // Names, kind and type key must match exactly. Grip diameter and baluster spacing also
        // compare exactly, with no length tolerance, and two nulls are equal. Heights, offsets and
        // path points use the length tolerance.
        return a.SourceName == b.SourceName
            && a.Kind == b.Kind
            && Nullable.Equals(a.GripDiameterMeters, b.GripDiameterMeters)
            && a.FamilyTypeKey == b.FamilyTypeKey
            && Nullable.Equals(a.BalusterSpacingMeters, b.BalusterSpacingMeters)
            && SameLength(a.HeightMeters, b.HeightMeters)
            && SameLength(a.BaseOffsetMeters, b.BaseOffsetMeters)
            && a.PathMeters.Count == b.PathMeters.Count
            && a.PathMeters.Zip(b.PathMeters).All(pair => SameLength(pair.First.X, pair.Second.X) && SameLength(pair.First.Y, pair.Second.Y) && SameLength(pair.First.Z, pair.Second.Z));
    }

    private static double? Climb(CreateStairCommand command)
    {
        // This is null when either elevation is missing. For example, base 0 and top 3.2 give a
        // climb of 3.2.
        return command.TopLevelElevationMeters - command.BaseLevelElevationMeters;
    }

    /// <summary>
    /// Each flight's identity, in order.
    /// </summary>
    private static IReadOnlyList<StairFlightIdentity> FlightIdentities(CreateStairCommand command)
    {
        // Flight order is kept, so reordered flights compare as different.
        return [.. command.Flights.Select(flight => flight.Identity)];
    }

    /// <summary>
    /// Which of the stair's own levels an elevation names, or that it names none.
    /// </summary>
    /// <param name="elevationMeters">The elevation to place.</param>
    /// <param name="command">The stair's own request, for the two anchoring levels.</param>
    /// <returns>The placement, so the apply side need not re-test which level matched by the form it carries.</returns>
    private static StairLevelOf LevelOf(double elevationMeters, CreateStairCommand command)
    {
        // Base is tested first, so an elevation within tolerance of both levels places on Base.
        // Only the Elevation slot carries the value; Base and Top carry 0.
        return RevitLengthUnits.SameLengthMeters(elevationMeters, command.BaseLevelElevationMeters)
            ? new(StairLevelSlot.Base, 0)
            : RevitLengthUnits.SameLengthMeters(elevationMeters, command.TopLevelElevationMeters)
                ? new(StairLevelSlot.Top, 0)
                : new(StairLevelSlot.Elevation, elevationMeters);
    }

    /// <summary>
    /// A designer's statement of the level below, from what any one of them carries.
    /// </summary>
    /// <param name="command">The request the level is stated in.</param>
    /// <returns>Its name and elevation.</returns>
    private static LevelStatement BaseStatement(CreateStairCommand command)
    {
        return new(command.BaseLevelName, command.BaseLevelElevationMeters);
    }

    /// <summary>
    /// A designer's statement of the level the run ends on.
    /// </summary>
    /// <param name="command">The request the level is stated in.</param>
    /// <returns>Its name and elevation.</returns>
    private static LevelStatement TopStatement(CreateStairCommand command)
    {
        return new(command.TopLevelName, command.TopLevelElevationMeters);
    }
}
