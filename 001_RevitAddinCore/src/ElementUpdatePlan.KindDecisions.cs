/*
 * Builds the update plan's per-kind field decisions for ceilings, roofs, window wells, columns,
 * families, strip footings, curtain walls, openings, stairs, railings, slab openings and
 * wall-hosted coverings. Each method takes the target create command, the update context and that
 * kind's live read, and returns a KindDecision: an ordered list of FieldDecisions plus the level
 * intents that could not be applied. The previous write comes from context.LastWritten, cast to
 * the same command type. A field is judged by whether the live value matches the design, the last
 * write, neither, or was not read, and that match goes with the context's intent to Verdict. Each
 * method marks a field as editable in place by checking it against that kind's rebuild-only set.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace RevitAddin.Core;

public static partial class ElementUpdatePlan
{
    private readonly partial record struct BuiltFlights(IReadOnlyList<StairFlightData> Runs, IReadOnlyList<FlightShape> Residue);

    /// <summary>
    /// A landing's ring in feet paired with its elevation in meters.
    /// </summary>
    private readonly record struct LandingOnStair(IReadOnlyList<PointXYZ> RingFeet, double ElevationMeters);

    /// <summary>
    /// The three slots a stair level statement can fill.
    /// </summary>
    private enum StairLevelSlot { Base, Top, Elevation }
}

// The per-kind checks JudgeKind dispatches to, written after the pattern of Elevator, FootingPad,
// Framing, RoomSeparator and MepCurve: each kind lists its fields in order, each field judged
// against the live read and the last write, and the level divergences it found.
public static partial class ElementUpdatePlan
{
    /// <summary>
    /// Returns the ceiling's decision with five fields, in order: sketch, level, height offset,
    /// type and fire rating.
    /// </summary>
    private static KindDecision Ceiling(CreateCeilingCommand target, UpdateContext context, CeilingLive live)
    {
        // The cast gives null when nothing was written before or the last write was another kind.
        // The level statement for the last write is then passed as null, and the type counts as
        // not matching the last write.
        var written = context.LastWritten as CreateCeilingCommand;
        // LevelField returns the level's field decision and an intent that is non-null only when
        // the stated level cannot be applied. Divergences collects that intent for the decision.
        var (level, intent) = LevelField(target.SourceName, "ceiling", "Level", Statement(target),
            written is null ? null : Statement(written), live.LevelId, live.Levels, context,
            inPlace: InPlace(ElementField.Level, CeilingRebuildOnly));
        // The sketch is compared after CleanedRingFeet converts the design boundary from meters
        // into a ring in feet, using the live short-curve tolerance. SamePlanRing then tests it
        // against the live ring.
        return new KindDecision(
        [
            // A sketch that cannot be edited in place is rebuilt.
            Compare(ElementField.Sketch, target, context, liveDefined: live.RingFeet is not null, live.RingFeet,
                command => CleanedRingFeet(command.BoundaryMeters, live.ShortCurveToleranceFeet), SamePlanRing,
                inPlace: InPlace(ElementField.Sketch, CeilingRebuildOnly) && live.SketchEditable),
            level,
            Compare(ElementField.HeightOffset, target, context, liveDefined: live.HeightOffsetMeters is not null,
                live.HeightOffsetMeters, command => (double?)command.HeightOffsetMeters, SameLength),
            TypeMatched(live.Type, written is not null && written.TypeName == target.TypeName, context,
                InPlace(ElementField.Type, CeilingRebuildOnly)),
            InstanceFireRatingField(target, context, live.FireRatingHours),
        ],
        Divergences(intent));
    }

    /// <summary>
    /// Follows the ceiling's pattern with the roof's footprint and base offset. Unlike the ceiling,
    /// the sketch's in-place flag ignores whether the live sketch can be edited.
    /// </summary>
    private static KindDecision Roof(CreateRoofCommand target, UpdateContext context, RoofLive live)
    {
        // Null when there was no prior write of a roof.
        var written = context.LastWritten as CreateRoofCommand;
        // For roofs the statement fills the "Base Level" parameter.
        var (level, intent) = LevelField(target.SourceName, "roof", "Base Level", Statement(target),
            written is null ? null : Statement(written), live.LevelId, live.Levels, context,
            inPlace: InPlace(ElementField.Level, RoofRebuildOnly));
        // The field order is sketch, level, base offset, type and fire rating.
        return new KindDecision(
        [
            Compare(ElementField.Sketch, target, context, liveDefined: live.FootprintFeet is not null, live.FootprintFeet,
                command => CleanedRingFeet(command.BoundaryMeters, live.ShortCurveToleranceFeet), SamePlanRing,
                inPlace: InPlace(ElementField.Sketch, RoofRebuildOnly)),
            level,
            Compare(ElementField.BaseOffset, target, context, liveDefined: live.BaseOffsetMeters is not null,
                live.BaseOffsetMeters, command => (double?)command.BaseOffsetMeters, SameLength),
            TypeMatched(live.Type, written is not null && written.TypeName == target.TypeName, context,
                InPlace(ElementField.Type, RoofRebuildOnly)),
            InstanceFireRatingField(target, context, live.FireRatingHours),
        ],
        Divergences(intent));
    }

    /// <summary>
    /// A window well is judged on three fields: pad outline, level and height offset. There is no
    /// type or fire rating field.
    /// </summary>
    private static KindDecision WindowWell(CreateWindowWellCommand target, UpdateContext context, WindowWellLive live)
    {
        // Null when no window well was written before.
        var written = context.LastWritten as CreateWindowWellCommand;
        // The level's divergence intent feeds the decision's divergence list below.
        var (level, intent) = LevelField(target.SourceName, "window well", "Level", Statement(target),
            written is null ? null : Statement(written), live.LevelId, live.Levels, context,
            inPlace: InPlace(ElementField.Level, WindowWellRebuildOnly));
        // The height offset compares the live value with the command's floor-top offset, not a
        // separate height offset.
        return new KindDecision(
        [
            // The pad's outline carries the well's origin, projection and width.
            Compare(ElementField.Sketch, target, context, liveDefined: live.PadRingFeet is not null, live.PadRingFeet,
                PadRingFeet, SamePlanRing,
                inPlace: InPlace(ElementField.Sketch, WindowWellRebuildOnly) && live.SketchEditable),
            level,
            Compare(ElementField.HeightOffset, target, context, liveDefined: live.HeightOffsetMeters is not null,
                live.HeightOffsetMeters, command => (double?)command.FloorTopOffsetMeters, SameLength),
        ],
        Divergences(intent));
    }

    /// <summary>
    /// A column states both a base and a top level. Each goes through LevelField with its own
    /// ElementField, and both intents become divergences.
    /// </summary>
    private static KindDecision Column(CreateColumnCommand target, UpdateContext context, ColumnLive live)
    {
        // Null when no column was written before. The base and top statements for the last write
        // are then null.
        var written = context.LastWritten as CreateColumnCommand;
        // The base and top levels are named by ElementField and get no inPlace argument, unlike
        // the single-level kinds.
        var (baseLevel, baseIntent) = LevelField(target.SourceName, "column", "Base Level", BaseStatement(target),
            written is null ? null : BaseStatement(written), live.BaseLevelId, live.Levels, context, ElementField.BaseLevel);
        // The top level is judged independently of the base, against the same live level
        // candidates.
        var (topLevel, topIntent) = LevelField(target.SourceName, "column", "Top Level", TopStatement(target),
            written is null ? null : TopStatement(written), live.TopLevelId, live.Levels, context, ElementField.TopLevel);
        // The type decision is built before the list because the material check further down takes
        // it as input.
        FieldDecision type = StructuralTypeField(ColumnTypeRequest(target),
            WrittenValue<CreateColumnCommand, StructuralTypeRequest>(context, ColumnTypeRequest), context, live.Symbol);
        // The rotation counts as read only when the live point has a plan angle. A missing point
        // or angle leaves it undefined.
        List<FieldDecision> fields =
        [
            Compare(ElementField.Kind, target, context, liveDefined: true, live.Kind, command => command.ColumnKind,
                (a, b) => a == b, inPlace: InPlace(ElementField.Kind, ColumnRebuildOnly)),
            PositionField(target, context, live.Point,
                command => new PointXY(command.LocationXMeters, command.LocationYMeters), twin: true),
            Compare(ElementField.Rotation, target, context, liveDefined: live.Point?.PlanAngleRadians is not null,
                live.Point?.PlanAngleRadians, command => (double?)command.RotationZRadians, SameAngle),
            baseLevel,
            Compare(ElementField.BaseOffset, target, context, liveDefined: live.BaseOffsetMeters is not null,
                live.BaseOffsetMeters, command => (double?)command.BaseOffsetMeters, SameLength),
            topLevel,
            Compare(ElementField.TopOffset, target, context, liveDefined: live.TopOffsetMeters is not null,
                live.TopOffsetMeters, command => (double?)command.TopOffsetMeters, SameLength),
            type,
        ];
        // The material is judged only when the live read carries one.
        if (live.Material is { } material && live.Symbol is { } symbol)
        {
            // The placed symbol and the type decision go in with the material, so the material
            // verdict can depend on how the type was judged.
            fields.Add(InstanceStructuralMaterialField(target.Material, written?.Material, material, symbol.Placed, type, context.Intent));
        }

        // The fire rating is always last, after the optional material.
        fields.Add(InstanceFireRatingField(target, context, live.FireRatingHours));
        // Both level intents are passed, and whichever are null drop out.
        return new KindDecision(fields, Divergences(baseIntent, topIntent));
    }

    /// <summary>
    /// A family is placed by its path line when the design has one, and otherwise by point, height
    /// and rotation. Its host, level, mirroring, type, evidence stamps and instance parameters are
    /// judged as well.
    /// </summary>
    private static KindDecision Family(CreateFamilyCommand target, UpdateContext context, FamilyLive live)
    {
        // Null when no family was written before. LineField then gets no prior axis.
        var written = context.LastWritten as CreateFamilyCommand;
        // A missing level list becomes empty, so AxisOn and LevelRelativeZ always get a list.
        IReadOnlyList<LevelCandidate> levels = live.Levels ?? [];
        // The category's reverse plan decides how placement and level are read back.
        FamilyReverseFieldPlan position = ReversePlanOf(live.Category);
        // When placement is read through "origin", the position and height fields are given twin:
        // true.
        bool levelJoined = position.PlacementField == "origin";
        // reverseRead is set by whether the category's reverse plan posts a "level" value.
        var (level, intent) = LevelField(target.SourceName, "family", "Level", Statement(target),
            written is null ? null : Statement(written), live.LevelId, levels, context,
            reverseRead: PostsLevel(position, "level"));
        // The host comes first and is judged by element id.
        List<FieldDecision> fields =
        [
            HostField(live.HostId, live.DesignHostId, live.LastWrittenHostId, written is not null, context,
                InPlace(ElementField.Host, FamilyRebuildOnly)),
        ];
        // A family placed along a path is placed by its line; any other by its point.
        if (target.HasPath)
        {
            // A path family's axis is matched with the Exact rule, against the axis the design
            // gives on the level list.
            fields.Add(LineField(LocationLineRule.Exact, live.AxisFeet, AxisOn(target, levels),
                written is null ? null : AxisOn(written, levels), context));
        }
        else
        {
            // The point family's position is judged in plan only, from X and Y. Height is judged
            // separately.
            fields.Add(PositionField(target, context, live.Point,
                command => new PointXY(command.LocationXMeters, command.LocationYMeters), twin: levelJoined));
            // The live height is made relative to the family's level, so it can be compared with
            // the command's Z.
            fields.Add(HeightField(target, context, LevelRelativeZ(live.Point, live.Category, live.LevelId, levels),
                command => command.LocationZMeters, twin: levelJoined));
            // The rotation counts as unread when there is no live point or no plan angle.
            fields.Add(Compare(ElementField.Rotation, target, context, liveDefined: live.Point?.PlanAngleRadians is not null,
                live.Point?.PlanAngleRadians, command => (double?)command.RotationZRadians, SameAngle));
        }

        // The level comes after the placement fields whichever branch ran.
        fields.Add(level);
        // Mirroring is always treated as read and compared by plain equality.
        fields.Add(Compare(ElementField.Mirrored, target, context, liveDefined: true, live.Mirrored,
            command => command.Mirrored, (a, b) => a == b));
        // With a live symbol, the type matches when NamesSymbol accepts its names. With no symbol,
        // it matches unless DesignTypeInPlace is explicitly false, and a null counts as in place.
        // The same test sets whether the type can be replaced.
        fields.Add(TypeField(target, context,
            command => (command.Family, command.FamilyTypeName),
            type => live.Symbol is { } symbol
                ? NamesSymbol(symbol, type.Family, type.FamilyTypeName)
                : live.DesignTypeInPlace != false,
            replaceable: live.DesignTypeInPlace != false));
        // EvidenceField can return null, and the stamps field is added only when it returns a
        // decision.
        if (EvidenceField(target, context, target.EvidenceStamps, written?.EvidenceStamps, live.EvidenceStamps,
                command => command.EvidenceStamps) is { } stamps)
        {
            // The stamps sit between the type and the instance parameters.
            fields.Add(stamps);
        }

        // Instance parameters count as read only when the live read holds a value. They match
        // through InstanceParameterIntentMatches rather than equality.
        fields.Add(Compare(ElementField.InstanceParameters, target, context, liveDefined: live.InstanceParameters.HasValue,
            live.InstanceParameters, command => command.InstanceParameters, InstanceParameterIntentMatches));
        // Only the family's single level intent can diverge.
        return new KindDecision(fields, Divergences(intent));
    }

    /// <summary>
    /// A strip footing is judged only on kind, wall host and strip type. It has no level, so its
    /// divergence list is empty.
    /// </summary>
    private static KindDecision FootingStrip(CreateFootingCommand target, UpdateContext context, FootingStripLive live)
    {
        // Null when no footing was written before.
        var written = context.LastWritten as CreateFootingCommand;
        // The kind matches when a live wall foundation coincides with a command whose FootingKind
        // is exactly "strip". The kind is marked not replaceable.
        return new KindDecision(
        [
            Compare(ElementField.Kind, target, context, liveDefined: true, live.IsWallFoundation,
                command => command.FootingKind == "strip", (a, b) => a == b, replaceable: false,
                InPlace(ElementField.Kind, FootingStripRebuildOnly)),
            HostField(live.WallId, live.DesignWallId, live.LastWrittenWallId, written is not null, context,
                InPlace(ElementField.Host, FootingStripRebuildOnly)),
            StripTypeField(target, written, context, live.Type),
        ],
        []);
    }

    /// <summary>
    /// A curtain wall is judged on its plan line, base level, base offset, unconnected height,
    /// profile, type and grid.
    /// </summary>
    private static KindDecision CurtainWall(CreateCurtainWallCommand target, UpdateContext context, CurtainWallLive live)
    {
        // Null when no curtain wall was written before.
        var written = context.LastWritten as CreateCurtainWallCommand;
        // The level fills "Base Constraint", and only the base level is stated.
        var (level, intent) = LevelField(target.SourceName, "curtain wall", "Base Constraint", BaseStatement(target),
            written is null ? null : BaseStatement(written), live.BaseLevelId, live.Levels, context, ElementField.BaseLevel,
            inPlace: InPlace(ElementField.BaseLevel, CurtainWallRebuildOnly));
        // The plan axis uses the Joined rule, where a family path uses Exact. A command with a
        // null or empty elevation profile counts as not profile-driven, which is then compared
        // with the live flag.
        return new KindDecision(
        [
            LineField(LocationLineRule.Joined, live.PlanAxisFeet, PlanLineOf(target),
                written is null ? null : PlanLineOf(written), context),
            level,
            Compare(ElementField.BaseOffset, target, context, liveDefined: live.BaseOffsetMeters is not null,
                live.BaseOffsetMeters, command => (double?)command.BaseOffsetMeters, SameLength),
            Compare(ElementField.UnconnectedHeight, target, context, liveDefined: live.HeightMeters is not null,
                live.HeightMeters, command => (double?)command.HeightMeters, SameLength),
            Compare(ElementField.ElevationProfile, target, context, liveDefined: true, live.ProfileDriven,
                command => command.ElevationProfile is { Count: > 0 }, (a, b) => a == b),
            TypeField(target, context, CurtainTypeRequest.Of,
                request => live.Type is { } type && HoldsCurtainType(type, request),
                InPlace(ElementField.Type, CurtainWallRebuildOnly)),
            CurtainGridField(target, written, context, live.Stations),
        ],
        Divergences(intent));
    }

    /// <summary>
    /// Judges a door or window: kind, host, position, optional level, sill, flips, mark, type,
    /// stamps and fire rating.
    /// </summary>
    private static KindDecision Opening(CreateOpeningCommand target, UpdateContext context, OpeningLive live)
    {
        // Null when no opening was written before.
        var written = context.LastWritten as CreateOpeningCommand;
        // The type decision is built first because StampsField takes it.
        FieldDecision type = OpeningTypeField(target, written, context, live);
        // Kind, host and position always lead the list.
        List<FieldDecision> fields =
        [
            Compare(ElementField.Kind, target, context, liveDefined: true, live.IsWindow, command => command.IsWindow,
                (a, b) => a == b, inPlace: InPlace(ElementField.Kind, OpeningRebuildOnly)),
            HostField(live.Placement.HostId, live.DesignPlacement.HostId, live.LastWrittenPlacement.HostId,
                written is not null, context, InPlace(ElementField.Host, OpeningRebuildOnly)),
            OpeningPosition(written, context, live),
        ];
        // OpeningLevel can return null. Then no level field is added, and level?.Inapplicable
        // gives null, which Divergences drops.
        var level = OpeningLevel(target, written, context, live);
        // Only a stated level adds a field.
        if (level is { } stated)
        {
            // The level is placed after position and before the sill.
            fields.Add(stated.Level);
        }

        // The sill counts as unread when the live sill height is null.
        fields.Add(Compare(ElementField.Sill, target, context, liveDefined: live.SillMeters is not null, live.SillMeters,
            command => (double?)command.SillHeightMeters, SameLength));
        // The hand flip is judged for windows and doors alike.
        fields.Add(Flip(ElementField.HandFlip, target, context, live.HandFlipped, command => command.HandFlipped));
        // Only a door is judged on its facing flip.
        if (!live.IsWindow)
        {
            // DoorFields can add several fields, which are appended in its order.
            fields.AddRange(DoorFields(target, context, live));
        }

        // The mark follows the flips.
        fields.Add(MarkField(target, context, live));
        // The type built at the top is added here, so the list order stays fixed.
        fields.Add(type);
        // Stamps are judged with the type decision passed in.
        fields.Add(StampsField(target, context, live, type));
        // The fire rating is always treated as read and compared with SameRating.
        fields.Add(Compare(ElementField.FireRating, target, context, liveDefined: true, live.FireRatingHours,
            command => command.FireRatingHours, SameRating));
        // Only the level's intent can diverge, and it is absent when no level was stated.
        return new KindDecision(fields, Divergences(level?.Inapplicable));
    }

    /// <summary>
    /// A stair is judged on its two levels, its climb, flights, landings and rails. forceRebuild is
    /// passed to the flights, landings and rails fields.
    /// </summary>
    private static KindDecision Stair(CreateStairCommand target, UpdateContext context, StairLive live, bool forceRebuild)
    {
        // Null when no stair was written before.
        var written = context.LastWritten as CreateStairCommand;
        // The base and top levels are judged as for a column.
        var (baseLevel, baseIntent) = LevelField(target.SourceName, "stair", "Base Level", BaseStatement(target),
            written is null ? null : BaseStatement(written), live.BaseLevelId, live.Levels, context, ElementField.BaseLevel);
        // The top intent joins the base intent in the divergence list.
        var (topLevel, topIntent) = LevelField(target.SourceName, "stair", "Top Level", TopStatement(target),
            written is null ? null : TopStatement(written), live.TopLevelId, live.Levels, context, ElementField.TopLevel);
        // The climb counts as read only when the built climb is known. A live read with no runs
        // passes an empty list to FlightsField.
        return new KindDecision(
        [
            baseLevel,
            topLevel,
            Compare(ElementField.Climb, target, context, liveDefined: live.BuiltClimbMeters is not null,
                live.BuiltClimbMeters, Climb, SameLength, inPlace: InPlace(ElementField.Climb, StairRebuildOnly)),
            FlightsField(target, written!, context, live.Runs ?? [], forceRebuild),
            LandingsField(target, written!, context, live, forceRebuild),
            RailsField(target, written, context, live.RailsStandAsBuilt, forceRebuild),
        ],
        Divergences(baseIntent, topIntent));
    }

    /// <summary>
    /// A railing is judged on its path, base level, base offset and type.
    /// </summary>
    private static KindDecision Railing(CreateRailingCommand target, UpdateContext context, RailingLive live)
    {
        // Null when no railing was written before.
        var written = context.LastWritten as CreateRailingCommand;
        // The level fills the railing's "Base Level" parameter.
        var (level, intent) = LevelField(target.SourceName, "railing", "Base Level", Statement(target),
            written is null ? null : Statement(written), live.LevelId, live.Levels, context,
            inPlace: InPlace(ElementField.Level, RailingRebuildOnly));
        // The path counts as unread when the live segments are null. The type matches the last
        // write when the railing types built from both commands are equal.
        return new KindDecision(
        [
            Compare(ElementField.Line, target, context, liveDefined: live.PathSegmentsFeet is not null, live.PathSegmentsFeet,
                command => PlanPath(command, live.ShortCurveToleranceFeet), SamePath),
            level,
            Compare(ElementField.BaseOffset, target, context, liveDefined: live.BaseOffsetMeters is not null,
                live.BaseOffsetMeters, command => (double?)command.BaseOffsetMeters, SameLength),
            TypeMatched(live.Type, written is not null && RailingTypeOf(written).Equals(RailingTypeOf(target)), context,
                InPlace(ElementField.Type, RailingRebuildOnly)),
        ],
        Divergences(intent));
    }

    /// <summary>
    /// A slab opening is judged on its host and then either its wall-face extents or its floor
    /// sketch and level. It reports no divergences.
    /// </summary>
    private static KindDecision SlabOpening(CreateSlabOpeningCommand target, UpdateContext context, SlabOpeningLive live)
    {
        // Null when no slab opening was written before.
        var written = context.LastWritten as CreateSlabOpeningCommand;
        // The host is always the first field.
        List<FieldDecision> fields =
        [
            HostField(live.HostId, live.DesignHostId, live.LastWrittenHostId, written is not null, context,
                InPlace(ElementField.Host, SlabOpeningRebuildOnly)),
        ];
        // A wall cut and a floor opening are judged on different fields.
        if (live.CutsWall)
        {
            // A wall cut is judged by its extents on the wall's face.
            fields.Add(WallCutExtents(target, context, live.WallCut, live.UnchangedSinceAccepted));
        }
        else
        {
            // The floor opening's ring is built from the command, using the live short-curve
            // tolerance.
            fields.Add(Compare(ElementField.Sketch, target, context, liveDefined: live.RingFeet is not null, live.RingFeet,
                command => SlabOpeningRingFeet(command, live.ShortCurveToleranceFeet), SamePlanRing,
                inPlace: InPlace(ElementField.Sketch, SlabOpeningRebuildOnly)));
            // The level of a floor opening is its host's: it counts as read only when the host
            // stands on a level, and matches when that is the design's level.
            fields.Add(Compare(ElementField.Level, target, context, liveDefined: live.HostLevelId is not null && live.Levels is not null,
                HostStandsOnTheDesignsLevel(target, live), _ => true, (a, b) => a == b,
                inPlace: InPlace(ElementField.Level, SlabOpeningRebuildOnly)));
        }

        // An empty divergence list, since no level statement is made.
        return new KindDecision(fields, []);
    }

    /// <summary>
    /// A wall-hosted covering is judged on form, host, point, optional level, covering type and
    /// fire rating.
    /// </summary>
    private static KindDecision Covering(CreateWallHostedCoveringCommand target, UpdateContext context, CoveringLive live)
    {
        // Null when no covering was written before.
        var written = context.LastWritten as CreateWallHostedCoveringCommand;
        // The point is compared with SamePoint, as in railing paths.
        List<FieldDecision> fields =
        [
            // A full read is of a covering that is not a patch.
            CoveringForm(target, context, isPatch: false),
            HostField(live.Placement.HostId, live.DesignPlacement.HostId, live.LastWrittenPlacement.HostId,
                written is not null, context, InPlace(ElementField.Host, CoveringRebuildOnly)),
            RiderPosition(live.Placement, live.DesignPlacement, live.LastWrittenPlacement, written is not null, context,
                SamePoint, InPlace(ElementField.Position, CoveringRebuildOnly)),
        ];
        // CoveringLevel can return null. In that case no level field and no divergence come from
        // it.
        var level = CoveringLevel(target, written, context, live.LevelId, live.Levels, reverseRead: true);
        // Only a level that was stated adds a field.
        if (level is { } stated)
        {
            // The level decision goes after the host and point.
            fields.Add(stated.Decision);
        }

        // The covering type is always treated as read and matched with ordinal, case-sensitive
        // string.Equals.
        fields.Add(Compare(ElementField.CoveringType, target, context, liveDefined: true, live.CoveringType,
            command => command.CoveringType, string.Equals));
        // The covering's own fire-rating field is used, not InstanceFireRatingField.
        fields.Add(CoveringFireRating(target, context, live.FireRatingHours));
        // A missing level gives a null divergence, which is filtered out.
        return new KindDecision(fields, Divergences(level?.Divergence));
    }

    /// <summary>
    /// A hosted element's point: unread when the live point is missing, the design's when it sits
    /// on the design's point, the last write's when it sits on that (or, with no record, when the
    /// document shows the last write), and otherwise someone else's.
    /// </summary>
    private static FieldDecision RiderPosition(HostedPlacement live, HostedPlacement design, HostedPlacement lastWritten,
        bool hasWritten, UpdateContext context, Func<PointXYZ?, PointXYZ?, bool> same, bool inPlace)
    {
        // With no prior write, the design never counts as equal to the last write.
        bool designEqualsLastWrite = hasWritten && same(design.PointFeet, lastWritten.PointFeet);
        // The design is tested first, so a point on both the design and the last write counts as
        // the design.
        var match = live.PointFeet is null ? FieldMatch.Unobserved
            : same(live.PointFeet, design.PointFeet) ? FieldMatch.Design
            : (hasWritten ? same(live.PointFeet, lastWritten.PointFeet) : context.RevitShowsLastWrite) ? FieldMatch.LastWrite
            : FieldMatch.Neither;
        // Passes true as Verdict's third argument, as HostField and TypeMatched do.
        return new FieldDecision(ElementField.Position, Verdict(match, designEqualsLastWrite, true, context.Intent), inPlace);
    }

    /// <summary>
    /// The host an element hangs on, judged by element id like a rider's point.
    /// </summary>
    private static FieldDecision HostField(long? live, long? design, long? lastWritten, bool hasWritten, UpdateContext context, bool inPlace)
    {
        // SameId decides the id equality used throughout this method.
        bool designEqualsLastWrite = hasWritten && SameId(design, lastWritten);
        // As with RiderPosition, an id equal to the design's wins over the last write. With no
        // write record, the answer rests on context.RevitShowsLastWrite.
        var match = live is null ? FieldMatch.Unobserved
            : SameId(live, design) ? FieldMatch.Design
            : (hasWritten ? SameId(live, lastWritten) : context.RevitShowsLastWrite) ? FieldMatch.LastWrite
            : FieldMatch.Neither;
        // The result is always tagged as the Host field.
        return new FieldDecision(ElementField.Host, Verdict(match, designEqualsLastWrite, true, context.Intent), inPlace);
    }

    /// <summary>
    /// A type the live read already matched (against the design, the last write, or neither).
    /// </summary>
    private static FieldDecision TypeMatched(FieldMatch match, bool designEqualsLastWrite, UpdateContext context, bool inPlace) =>
        new(ElementField.Type, Verdict(match, designEqualsLastWrite, true, context.Intent), inPlace);

    /// <summary>
    /// An empty name matches anything. For example, an empty type with family "F" accepts any
    /// symbol whose FamilyName is "F", and two empty names accept every symbol.
    /// </summary>
    private static bool NamesSymbol(LiveSymbol symbol, RevitName family, RevitName type) =>
        (type.IsEmpty || symbol.Name == type.Value) && (family.IsEmpty || symbol.FamilyName == family.Value);

    /// <summary>Two railing paths match segment by segment, within the point tolerance.</summary>
    private static bool SamePath(IReadOnlyList<RailingSegment>? a, IReadOnlyList<RailingSegment>? b) =>
        a is not null && b is not null && a.Count == b.Count
        && a.Zip(b).All(pair => SamePoint(pair.First.Start, pair.Second.Start) && SamePoint(pair.First.End, pair.Second.End)
            && (pair.First.Midpoint is null) == (pair.Second.Midpoint is null)
            && (pair.First.Midpoint is null || SamePoint(pair.First.Midpoint, pair.Second.Midpoint)));

    /// <summary>
    /// Drops the null intents. For example, a null base and a non-null top give a one-item list,
    /// and two nulls give an empty one.
    /// </summary>
    private static IReadOnlyList<InapplicableIntent> Divergences(params InapplicableIntent?[] intents) =>
        intents.OfType<InapplicableIntent>().ToList();
}
