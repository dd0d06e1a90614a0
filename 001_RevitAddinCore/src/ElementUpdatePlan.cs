/*
 * Decides how an existing element should be brought to a target command. Decide runs Judge, which
 * asks JudgeKind for a per-field decision by matching the target command with its live read, then
 * Conclude turns those decisions into one outcome. Each field is classed as matching the design,
 * matching the last write, or neither, and Verdict maps that class to write, keep or converged.
 * Judge may judge a second time against an unobserved baseline. Level constraints are judged
 * through LevelConstraintRebind instead of a plain equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The shared vocabulary of the update path: the fields a target states, what the live read found,
/// the verdict on each, and the conclusion drawn from them.
/// </summary>
public static partial class ElementUpdatePlan
{
    public const double TurnToleranceRadians = 1e-6;

    /// <summary>
    /// Pairs the ceiling's level name with its stated elevation in meters.
    /// </summary>
    private static LevelStatement Statement(CreateCeilingCommand command) =>
        new(command.LevelName, command.LevelElevationMeters);

    /// <summary>
    /// Builds the column's type request from its family, type name, effective section width and
    /// depth, I-section, material class and circular flag. The material class is null when the
    /// column has no material, and both booleans are fixed at false.
    /// </summary>
    private static ElementUpdatePlan.StructuralTypeRequest ColumnTypeRequest(
        CreateColumnCommand command) =>
        new(
            command.Family,
            command.TypeName,
            command.EffectiveSectionWidthMeters,
            command.EffectiveSectionDepthMeters,
            command.ISection,
            command.Material?.Class,
            false,
            false,
            command.IsCircularSection);

    private static LevelStatement BaseStatement(CreateColumnCommand command) =>
        new(command.BaseLevelName, command.BaseElevationMeters);

    private static LevelStatement TopStatement(CreateColumnCommand command) =>
        new(command.TopLevelName, command.TopElevationMeters);

    /// <summary>
    /// Judges the covering's form as the Kind field, comparing whether the target has a Patch with
    /// whether the live element is a patch. Its InPlace answer comes from InPlace with
    /// CoveringRebuildOnly, so a write here can force Conclude to recreate the element.
    /// </summary>
    private static ElementUpdatePlan.FieldDecision CoveringForm(CreateWallHostedCoveringCommand target, UpdateContext context, bool isPatch) =>
        Compare(ElementField.Kind, target, context, liveDefined: true, isPatch, command => command.Patch is not null, (a, b) => a == b, reverseRead: false,
            inPlace: InPlace(ElementField.Kind, CoveringRebuildOnly));

    /// <summary>
    /// Returns null when the target states no level elevation, so the level field is not judged at
    /// all. The written level is null when there was no last write or when that write stated no
    /// elevation.
    /// </summary>
    private static (ElementUpdatePlan.FieldDecision Decision, InapplicableIntent? Divergence)? CoveringLevel(
        CreateWallHostedCoveringCommand target, CreateWallHostedCoveringCommand? written, UpdateContext context,
        long? liveLevelId, IReadOnlyList<LevelCandidate> levels, bool reverseRead)
    {
        if (StatedLevel(target) is not { } statedLevel)
        {
            return null;
        }

        return LevelField(target.SourceName, "covering", "Level", statedLevel,
            written is null ? null : StatedLevel(written), liveLevelId, levels, context,
            reverseRead: reverseRead,
            inPlace: InPlace(ElementField.Level, CoveringRebuildOnly));
    }

    /// <summary>
    /// Only an elevation makes a statement; a level name given without an elevation still yields
    /// null.
    /// </summary>
    private static LevelStatement? StatedLevel(CreateWallHostedCoveringCommand command) =>
        command.LevelElevationMeters is { } elevation ? new LevelStatement(command.LevelName, elevation) : null;

    /// <summary>
    /// Compares the live fire rating in hours with the target's rating, using SameRating as the
    /// equality.
    /// </summary>
    private static ElementUpdatePlan.FieldDecision CoveringFireRating(CreateWallHostedCoveringCommand target, UpdateContext context, double live) =>
        Compare(ElementField.FireRating, target, context, liveDefined: true, live,
            command => command.FireRatingHours, SameRating);

    /// <summary>
    /// Two NaN ratings count as equal, which plain == would not allow. Any other pair must lie
    /// within 1e-9, so 1.0 and 1.0000000005 match, while NaN and 1.0 do not.
    /// </summary>
    private static bool SameRating(double a, double b) =>
        double.IsNaN(a) && double.IsNaN(b) || Math.Abs(a - b) <= 1e-9;

    /// <summary>
    /// A form change carries only the Kind decision and no level divergences.
    /// </summary>
    private static ElementUpdatePlan.KindDecision CoveringFormChange(CreateWallHostedCoveringCommand target, UpdateContext context, CoveringFormLive live) =>
        new([CoveringForm(target, context, live.IsPatch)], []);

    /// <summary>
    /// Lists the command types that JudgeKind can dispatch. A command outside this list makes
    /// Decide throw.
    /// </summary>
    public static bool Covers(IElementCommand target) => target is
        CreateCeilingCommand or CreateRoofCommand or CreateWindowWellCommand or CreateColumnCommand or CreateFamilyCommand
        or CreateElevatorCommand or CreateFootingCommand or CreateBeamCommand or CreateMemberCommand
        or CreateCurtainWallCommand or CreateRoomSeparatorCommand or CreateOpeningCommand or CreateStairCommand
        or CreateRailingCommand or CreateSlabOpeningCommand or CreateWallHostedCoveringCommand or CreateMepCurveCommand;

    /// <summary>
    /// Whether a covered target's placement is judged from the live element: every covered kind
    /// except the stair and the patch-form covering.
    /// </summary>
    public static bool MovesFromLive(IElementCommand target) =>
        Covers(target)
            && target is not CreateStairCommand
            && target is not CreateWallHostedCoveringCommand { Patch: not null };

    /// <summary>
    /// Throws when target or live is null, or when the live read's type does not suit the target.
    /// </summary>
    public static ElementUpdateDecision Decide(IElementCommand target, UpdateContext context, ElementLive live) =>
        Conclude(Judge(target, context, live));

    /// <summary>
    /// Compares the target against the live element; when the live document shows the last write
    /// and an unobserved baseline of the same kind exists, fields that converge against that
    /// baseline are judged again.
    /// </summary>
    private static ElementUpdatePlan.KindDecision Judge(IElementCommand target, UpdateContext context, ElementLive live)
    {
        // The first judgement is against the context as given. A second pass runs only when three
        // things hold: the document shows the last write, a baseline of the exact same runtime
        // type exists, and at least one field is being kept for a person.
        var judged = JudgeKind(target, context, live);
        if (context.RevitShowsLastWrite && context.UnobservedBaseline is { } unobservedBaseline
            && unobservedBaseline.GetType() == target.GetType()
            && judged.Fields.Any(field => field.Verdict == FieldVerdict.KeepPersons))
        {
            // A field that is not in place means a rebuild is possible, so forceRebuild is passed
            // on to the second pass. Among the kinds, only Stair receives that flag.
            bool rebuildSupported = judged.Fields.Any(field => !field.InPlace);
            // Re-judges against a context built from the same intent and the baseline. Only the
            // fields that converge there are collected.
            var convergedAgainstBaseline = JudgeKind(target, new UpdateContext(context.Intent, unobservedBaseline), live, rebuildSupported).Fields
                .Where(field => field.Verdict == FieldVerdict.Converged)
                .Select(field => field.Field)
                .ToHashSet();
            if (convergedAgainstBaseline.Count == 0)
            {
                return judged;
            }

            // A KeepPersons field that converged against the baseline becomes Write. Every other
            // field, and every other verdict, stays as first judged.
            return judged with
            {
                Fields = judged.Fields.Select(field =>
                    field.Verdict == FieldVerdict.KeepPersons && convergedAgainstBaseline.Contains(field.Field)
                        ? field with { Verdict = FieldVerdict.Write }
                        : field).ToArray()
            };
        }

        return judged;
    }

    private static ElementUpdatePlan.KindDecision JudgeKind(IElementCommand target, UpdateContext context, ElementLive live, bool forceRebuild = false)
    {
        // Null checks come first, because the error message in the switch reads live.GetType().
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(live);

        // Footings and coverings each accept two live shapes. Beams and members share Framing,
        // which receives the untyped target. Any other pairing throws, naming the live type and
        // the target kind.
        var decision = (target, live) switch
        {
            (CreateCeilingCommand ceiling, CeilingLive ceilingLive) => Ceiling(ceiling, context, ceilingLive),
            (CreateRoofCommand roof, RoofLive roofLive) => Roof(roof, context, roofLive),
            (CreateWindowWellCommand windowWell, WindowWellLive windowWellLive) => WindowWell(windowWell, context, windowWellLive),
            (CreateColumnCommand column, ColumnLive columnLive) => Column(column, context, columnLive),
            (CreateFamilyCommand family, FamilyLive familyLive) => Family(family, context, familyLive),
            (CreateFootingCommand footing, FootingPadLive padLive) => FootingPad(footing, context, padLive),
            (CreateFootingCommand footing, FootingStripLive stripLive) => FootingStrip(footing, context, stripLive),
            (CreateElevatorCommand elevator, ElevatorLive elevatorLive) => Elevator(elevator, context, elevatorLive),
            (CreateBeamCommand or CreateMemberCommand, FramingLive framingLive) => Framing(target, context, framingLive),
            (CreateCurtainWallCommand curtainWall, CurtainWallLive curtainWallLive) => CurtainWall(curtainWall, context, curtainWallLive),
            (CreateRoomSeparatorCommand separator, RoomSeparatorLive separatorLive) => RoomSeparator(separator, context, separatorLive),
            (CreateOpeningCommand opening, OpeningLive openingLive) => Opening(opening, context, openingLive),
            (CreateStairCommand stair, StairLive stairLive) => Stair(stair, context, stairLive, forceRebuild),
            (CreateRailingCommand railing, RailingLive railingLive) => Railing(railing, context, railingLive),
            (CreateSlabOpeningCommand slabOpening, SlabOpeningLive slabOpeningLive) => SlabOpening(slabOpening, context, slabOpeningLive),
            (CreateWallHostedCoveringCommand covering, CoveringLive coveringLive) => Covering(covering, context, coveringLive),
            (CreateWallHostedCoveringCommand covering, CoveringFormLive formLive) => CoveringFormChange(covering, context, formLive),
            (CreateMepCurveCommand mepCurve, MepCurveLive mepCurveLive) => MepCurve(mepCurve, context, mepCurveLive),
            _ => throw new ArgumentException(
                $"a {live.GetType().Name} cannot describe a {target.Kind}: the live read and the target disagree", nameof(live)),
        };

        // When the live read reports a fire rating and the target states hours, FireRatingVerdict
        // replaces the verdict on an existing FireRating field. A decision with no such field is
        // left unchanged; none is added.
        if (live.FireRating is { } reading && InstanceFireRating.HoursOf(target) is not null)
        {
            var verdict = FireRatingVerdict(target, context, reading);
            decision = decision with
            {
                Fields = decision.Fields.Select(field => field.Field == ElementField.FireRating ? field with { Verdict = verdict } : field).ToArray()
            };
        }

        return decision;
    }

    /// <summary>
    /// Design, caller or converged matches need nothing. An unobserved field is converged only if
    /// the design equals the last write, and otherwise it is written over unread. Last-write,
    /// record and differing matches are written, and an unreadable field is kept as unreadable. Any
    /// other match, such as Neither, means a person changed the value, so it is kept.
    /// </summary>
    public static FieldVerdict Verdict(FieldMatch match, bool designEqualsLastWrite, bool defined, WriteIntent intent) => match switch
    {
        FieldMatch.Design or FieldMatch.Caller or FieldMatch.Converged => FieldVerdict.Converged,
        FieldMatch.Unobserved => designEqualsLastWrite ? FieldVerdict.Converged : FieldVerdict.WriteOverUnread,
        FieldMatch.LastWrite or FieldMatch.Record or FieldMatch.Differs => FieldVerdict.Write,
        FieldMatch.Unreadable => FieldVerdict.KeepUnreadable,
        _ => FieldVerdict.KeepPersons,
    };

    /// <summary>
    /// Gives each field its name in findings. A field without a name here throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string FieldName(ElementField field) => field switch
    {
        ElementField.Pinned => "pinned",
        ElementField.Sketch => "boundary",
        ElementField.Level => "level",
        ElementField.HeightOffset => "height_offset",
        ElementField.BaseOffset => "base_offset",
        ElementField.Type => "family_type",
        ElementField.EdgeSlopes => "edge_slopes",
        ElementField.Position => "location",
        ElementField.Height => "location.z",
        ElementField.Rotation => "rotation",
        ElementField.Mirrored => "mirrored",
        ElementField.BaseLevel => "base_level",
        ElementField.TopLevel => "top_level",
        ElementField.TopOffset => "top_offset",
        ElementField.Kind => "kind",
        ElementField.Line => "location_line",
        ElementField.UnconnectedHeight => "unconnected_height",
        ElementField.GridOverrides => "grid_overrides",
        ElementField.ElevationProfile => "elevation_profile",
        ElementField.PanelOverrides => "panel_overrides",
        ElementField.PanelFacets => "panel_facets",
        ElementField.Host => "host_id",
        ElementField.Sill => "sill_height",
        ElementField.HandFlip => "hand_flipped",
        ElementField.FacingFlip => "facing_flipped",
        ElementField.WallFlip => "flipped",
        ElementField.Mark => "mark",
        ElementField.FireRating => "fire_rating_hours",
        ElementField.Stamps => "stamped_facts",
        ElementField.InstanceParameters => "instance_parameters",
        ElementField.Flights => "flights",
        ElementField.FlightIdentities => "flight_identities",
        ElementField.Landings => "landings",
        ElementField.Climb => "climb",
        ElementField.Rails => "derived_rails",
        ElementField.CoveringType => "covering_type",
        ElementField.Extents => "extents",
        ElementField.AuthoredText => "authored_text",
        ElementField.PlateOffsets => "plate_offset_from_base",
        ElementField.Phases => "phases",
        ElementField.Section => "size",
        ElementField.Insulation => "insulation_thickness",
        ElementField.Network => "system_name",
        ElementField.StructuralMaterial => "structural_material",
        ElementField.WallAssemblySource => "assembly_source",
        ElementField.StructuralUsage => "structural_usage",
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, "name the field for findings"),
    };

    /// <summary>
    /// Overrides the name for certain element kinds: Line on a railing is "path", and Position on a
    /// door is "origin". Any pair not listed falls back to the general name.
    /// </summary>
    public static string FieldName(ElementField field, string kind) => (field, kind) switch
    {
        (ElementField.Line, "room_separator" or "grid") => "line",
        (ElementField.Line, "railing") => "path",
        (ElementField.Position, "door" or "window" or "covering") => "origin",
        (ElementField.Sketch, "slab_opening") => "profile",
        (ElementField.Host, "footing") => "wall_id",
        _ => FieldName(field),
    };

    private static ElementUpdateDecision Conclude(ElementUpdatePlan.KindDecision kind)
    {
        // Only the Write verdict produces writes. WriteOverUnread fields are reported among the
        // kept values, not written here.
        var writes = kind.Fields.Where(field => field.Verdict == FieldVerdict.Write).ToList();
        var kept = new KeptValues(
            FieldsWith(kind.Fields, FieldVerdict.KeepPersons),
            FieldsWith(kind.Fields, FieldVerdict.WriteOverUnread),
            kind.LevelDivergences.OfType<InapplicableIntent>().ToList(),
            FieldsWith(kind.Fields, FieldVerdict.KeepUnreadable));
        // Rebuilds keep the order of kind.Fields, so Recreate names the first field that cannot be
        // written in place. For example, writes of Level (in place) and then Kind (not in place)
        // give Recreate(Kind) with Fields [Level, Kind].
        var rebuilds = writes.Where(field => !field.InPlace).ToList();
        if (rebuilds.Count > 0)
        {
            return new Recreate(rebuilds[0].Field, kept)
            {
                Fields = writes.Select(field => field.Field).ToArray()
            };
        }

        if (writes.Count != 0)
        {
            return new UpdateInPlace(writes.Select(field => field.Field).ToList(), kept);
        }

        return new AlreadyCurrent(kept);
    }

    private static List<ElementField> FieldsWith(IReadOnlyList<ElementUpdatePlan.FieldDecision> fields, FieldVerdict verdict) =>
        fields.Where(field => field.Verdict == verdict).Select(field => field.Field).ToList();

    /// <summary>
    /// Reads the design value from the target. The last-written value is read only when the
    /// context's last write is the same command type. The flags are merged before the general
    /// comparison runs.
    /// </summary>
    private static ElementUpdatePlan.FieldDecision Compare<TCommand, T>(ElementField field, TCommand target, UpdateContext context, bool liveDefined, T live,
        Func<TCommand, T> of, Func<T, T, bool> same, bool replaceable = true, bool inPlace = true,
        bool keepAllowed = true, bool rebuildOnly = true, bool reverseRead = true)
        where TCommand : IElementCommand =>
        Compare(field, context, liveDefined, live, of(target), WrittenValue(context, of), same, replaceable && reverseRead, inPlace && rebuildOnly, keepAllowed);

    /// <summary>
    /// A field that may not be kept for a person (keepAllowed false) is written instead; a false
    /// rebuildOnly (the kind's InPlace answer) takes the field out of the in-place writes.
    /// </summary>
    private static ElementUpdatePlan.FieldDecision Compare<T>(ElementField field, UpdateContext context, bool hasDesign, T live, T design,
        ElementUpdatePlan.Written<T>? lastWritten, Func<T, T, bool> same, bool replaceable = true, bool inPlace = true,
        bool keepAllowed = true)
    {
        // Without a live reading the field is Unobserved. Otherwise, matching the design wins over
        // matching the last write.
        bool liveRead = hasDesign;
        bool reverseRead = replaceable;
        // Stays false when nothing was last written, so an unobserved field with no record is
        // written over unread.
        bool designEqualsLastWrite = lastWritten is { } written && same(design, written.Value);
        // For example, with design 2.0 and last written 1.0, a live 1.0 gives LastWrite, which
        // becomes Write. A live 1.5 gives Neither, which becomes KeepPersons, or Write when
        // keepAllowed is false.
        var match = !liveRead
            ? FieldMatch.Unobserved
            : same(live, design)
                ? FieldMatch.Design
                : IsLastWrite(context, lastWritten, value => same(live, value))
                    ? FieldMatch.LastWrite
                    : FieldMatch.Neither;
        var verdict = Verdict(match, designEqualsLastWrite, reverseRead, context.Intent);
        return new FieldDecision(field, !keepAllowed && verdict == FieldVerdict.KeepPersons ? FieldVerdict.Write : verdict, inPlace);
    }

    /// <summary>
    /// Yields null when the context has no last write or it is a different command type.
    /// </summary>
    private static ElementUpdatePlan.Written<T>? WrittenValue<TCommand, T>(UpdateContext context, Func<TCommand, T> of)
        where TCommand : IElementCommand =>
        context.LastWritten is TCommand written ? new Written<T>(of(written)) : null;

    /// <summary>
    /// With no recorded value to compare, the live value counts as the last write exactly when the
    /// document is known to show it.
    /// </summary>
    private static bool IsLastWrite<T>(UpdateContext context, ElementUpdatePlan.Written<T>? lastWritten, Func<T, bool> isLive) =>
        lastWritten is { } written ? isLive(written.Value) : context.RevitShowsLastWrite;

    private static ElementUpdatePlan.FieldDecision LineField(LocationLineRule rule, ElementAxis? live, ElementAxis? design, ElementAxis? lastWritten, UpdateContext context)
    {
        // Equality of design and last write always uses the Exact rule, whatever rule is passed
        // in. Live readings, by contrast, are compared with the passed rule, which allows for
        // joins.
        bool designEqualsLastWrite = lastWritten is { } written && LocationLineRule.Exact.Matches(written, design);
        bool liveIsLastWrite = lastWritten is { } last ? rule.MatchesAfterJoins(live, last) : context.RevitShowsLastWrite;
        // A live line that is the last write after joins still counts as Design when the design
        // equals that last write. A line moved only by joins is therefore not rewritten.
        var match = live is null
            ? FieldMatch.Unobserved
            : rule.Matches(live, design) || designEqualsLastWrite && liveIsLastWrite
                ? FieldMatch.Design
                : liveIsLastWrite
                    ? FieldMatch.LastWrite
                    : FieldMatch.Neither;
        // Line writes are in place only when both a live and a design axis exist. Otherwise a Line
        // write makes Conclude recreate the element.
        return new FieldDecision(ElementField.Line, Verdict(match, designEqualsLastWrite, true, context.Intent), live is not null && design is not null);
    }

    /// <summary>
    /// Wraps a match that was already classed into a decision, always in place.
    /// </summary>
    private static ElementUpdatePlan.FieldDecision Judged(ElementField field, FieldMatch match, bool designEqualsLastWrite, WriteIntent intent, bool reverseRead = true) =>
        new(field, Verdict(match, designEqualsLastWrite, reverseRead, intent), true);

    private static (ElementUpdatePlan.FieldDecision Decision, InapplicableIntent? Divergence) LevelField(
        string element, string noun, string constraintLabel, LevelStatement design, LevelStatement? lastWritten,
        long? liveLevelId, IReadOnlyList<LevelCandidate> levels, UpdateContext context,
        ElementField field = ElementField.Level, bool reverseRead = true, bool inPlace = true,
        bool keepAllowed = true, bool replaceable = true, bool other = true)
    {
        // The last written statement is resolved against the candidate levels before the rebind is
        // decided. The rebind is decided with a design-originated intent.
        LastWrittenLevel? written = lastWritten is { } statement ? LastWrittenLevel.Resolved(levels, statement) : null;
        var decision = LevelConstraintRebind.Decide(levels, design, liveLevelId, written, WriteIntent.DesignOriginated, context.RevitShowsLastWrite);
        // Keep converges and Rebind writes. Any other action keeps the person's level, unless
        // keeping is disallowed, in which case the level is written.
        var verdict = decision.Action switch
        {
            LevelConstraintAction.Keep => FieldVerdict.Converged,
            LevelConstraintAction.Rebind => FieldVerdict.Write,
            _ => keepAllowed ? FieldVerdict.KeepPersons : FieldVerdict.Write,
        };
        // A divergence is reported only for a kept level. The desired level's name falls back to
        // an empty string when no candidate has that id.
        var divergence = verdict == FieldVerdict.KeepPersons
            ? LevelConstraintRebind.Divergence(element, noun, FieldName(field), constraintLabel, decision, liveLevelId,
                NameOf(levels, decision.DesiredLevelId) ?? string.Empty, NameOf(levels, liveLevelId))
            : null;
        return (new FieldDecision(field, verdict, inPlace), divergence);
    }

    /// <summary>
    /// Returns the name of the first candidate whose id equals the given one.
    /// </summary>
    private static string? NameOf(IReadOnlyList<LevelCandidate> levels, long? levelId) =>
        levels.FirstOrDefault(level => level.Id == levelId).Name;

    private static IReadOnlyList<PointXYZ>? CleanedRingFeet(IReadOnlyList<PointXY> boundaryMeters, double shortCurveToleranceFeet)
    {
        // Builds the boundary ring at elevation zero. Curves shorter than the given tolerance in
        // feet are handled by FloorBoundary.BuildRing.
        var ring = FloorBoundary.BuildRing(boundaryMeters, 0d, shortCurveToleranceFeet);
        if (ring is null)
        {
            // No ring means no cleaned vertices, and the caller receives null.
            return null;
        }

        // Keeps the ring's vertices in feet, flattened to Z = 0.
        return ring.Vertices.Select(vertex => new PointXYZ(vertex.XFeet, vertex.YFeet, 0d)).ToList();
    }
}
