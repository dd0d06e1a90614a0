namespace RevitAddin.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What to do about one field of an existing element, given what the caller wants it to have,
/// what the caller's previous command left there, and what the live model holds now.
/// </summary>
public static partial class ElementUpdatePlan
{
    /// <summary>
    /// The tolerance is in feet: 0.003280839895013123 ft is 0.001 m / 0.3048, so rings within 1 mm
    /// match. Two rings match only when both are present, so a missing ring never counts as equal,
    /// not even to another missing ring.
    /// </summary>
    private static bool SamePlanRing(IReadOnlyList<PointXYZ>? a, IReadOnlyList<PointXYZ>? b) =>
        a is not null && b is not null && FloorBoundaryIdempotency.PlanRingsMatch(a, b, RevitLengthUnits.NoOpToleranceFeet);

    private static FieldDecision InstanceFireRatingField(IFireRatedInstanceCommand target, UpdateContext context, double? live)
    {
        return Compare(ElementField.FireRating, target, context,
            liveDefined: true, live, command => command.FireRatingHours, (a, b) => Nullable.Equals(a, b), replaceable: true, keepAllowed: true);
    }

    /// <summary>
    /// The verdict for the instance's fire rating against the live reading of the shared
    /// parameter. A target that asks for nothing makes no claim at all, and an unreadable
    /// reading is kept.
    /// </summary>
    public static FieldVerdict FireRatingVerdict(IElementCommand target, UpdateContext context, FireRatingReading live)
    {
        // A target with no fire rating makes no claim, so the field counts as converged whatever
        // the live parameter holds.
        if (InstanceFireRating.HoursOf(target) is not { } wanted)
        {
            return FieldVerdict.Converged;
        }
        if (live.State == FireRatingState.Unreadable)
        {
            return FieldVerdict.KeepUnreadable;
        }
        double? lastWritten = InstanceFireRating.HoursOf(context.LastWritten);
        // The caller's value is checked first, so a live value equal to both the wanted value and
        // the last write counts as the caller's. Otherwise it is the record's when Revit shows the
        // last write or the live value equals it, and any other value is someone else's.
        FieldMatch actual =
            live.Holds(wanted) ? FieldMatch.Caller
            : context.RevitShowsLastWrite || lastWritten is { } earlier && live.Holds(earlier) ? FieldMatch.Record
            : FieldMatch.Foreign;
        // The live value may be replaced only when the caller still wants exactly what it wrote
        // last time.
        return Verdict(actual, lastWritten is { } recorded && wanted.Equals(recorded), defined: true, context.Intent);
    }

    /// <summary>
    /// Both lengths must be present; a missing length never matches, not even another missing one.
    /// </summary>
    private static bool SameLength(double? a, double? b) => a is { } x && b is { } y && RevitLengthUnits.SameLengthMeters(x, y);

    /// <summary>
    /// The curtain grid's decision: the caller's grid overrides first, then, on a curved wall,
    /// the live grid stations against the caller's and its last write.
    /// </summary>
    private static FieldDecision CurtainGridField(CreateCurtainWallCommand target, CreateCurtainWallCommand? written, UpdateContext context, CurtainGridStations? live)
    {
        FieldDecision overrides = Compare(ElementField.GridOverrides, target, context,
            liveDefined: false, (CurtainGridOverrides?)null, command => command.GridOverrides, (a, b) => Equals(a, b),
            replaceable: true, keepAllowed: true);
        // Neither the target nor its last write is curved. Unsettled overrides are then decided by
        // the measured grid stations, and settled overrides stand as they are.
        if (!target.LocationCurveIsCurved && written?.LocationCurveIsCurved != true)
        {
            return overrides.Verdict != FieldVerdict.Converged
                ? MeasuredGridField(target, written, context, live)
                : overrides;
        }
        // On a curved wall, unsettled overrides decide the field before any grid station is read.
        if (overrides.Verdict != FieldVerdict.Converged)
        {
            return overrides;
        }
        // The live grid may be replaced only when the whole command equals its last write, not
        // just its grid.
        bool replaceable = Equals(target, written);
        FieldMatch actual =
            live is null ? FieldMatch.Unreadable
            : live.Matches(target) ? FieldMatch.Caller
            : written is not null && live.Matches(written) ? FieldMatch.Record
            : FieldMatch.Foreign;
        return new FieldDecision(ElementField.GridOverrides, Verdict(actual, replaceable, defined: false, context.Intent), Defined: false);
    }

    /// <summary>
    /// A straight wall's grid as measured: the live stations against the caller's overrides and
    /// those of its last write.
    /// </summary>
    private static FieldDecision MeasuredGridField(CreateCurtainWallCommand target, CreateCurtainWallCommand? written, UpdateContext context, CurtainGridStations? live)
    {
        // A target without overrides can never be the caller's match. A last write without
        // overrides leaves nothing to attribute the live stations to, so they count as unreadable.
        FieldMatch actual =
            live is null ? FieldMatch.Unreadable
            : target.GridOverrides is not null && live.Matches(target) ? FieldMatch.Caller
            : written?.GridOverrides is null ? FieldMatch.Unreadable
            : live.Matches(written) ? FieldMatch.Record
            : FieldMatch.Foreign;
        // A measured grid is never replaceable.
        return new FieldDecision(ElementField.GridOverrides, Verdict(actual, false, defined: false, context.Intent), Defined: false);
    }

    private static ElementAxis? PlanLineOf(CreateCurtainWallCommand command) =>
        CurtainWallGeometry.CurvedGridRejection(command) is null ? CurtainWallGeometry.Axis(command, 0) : null;

    private static LevelStatement BaseStatement(CreateCurtainWallCommand command) => new(command.BaseLevelName, command.BaseElevationMeters);

    /// <summary>
    /// A measured request skips the per-direction cell, justification and angle checks.
    /// </summary>
    private static bool HoldsCurtainType(CurtainTypeLive live, CurtainTypeRequest request) =>
        NamedAsPlanned(live, request)
        && request.Framing.HeldBy(live.Framing)
        && request.Grid.HeldBy(live)
        && (request.Measured || HoldsInstanceGrid(live.U, request.U) && HoldsInstanceGrid(live.V, request.V));

    /// <summary>
    /// Whether the live curtain type carries the requested function and empty panels and is
    /// named as the request or one of its variants.
    /// </summary>
    private static bool NamedAsPlanned(CurtainTypeLive live, CurtainTypeRequest request)
    {
        // The function is checked only when it maps to a live wall function.
        if (WallFunctionResolution.TryMapFunction(request.Function) is { } function && live.Function != function)
        {
            return false;
        }
        // Empty panels are required only when asked for; a live type with empty panels still
        // passes a request without them.
        if (request.EmptyPanels && !live.EmptyPanels)
        {
            return false;
        }
        // Five names are accepted: the plain type name, and its variant with no suffix, the
        // framing suffix, the grid suffix, or both.
        return live.Name == request.TypeName
            || live.Name == CurtainWallTypeResolution.VariantName(request.TypeName, request.Function, request.EmptyPanels, "", "")
            || live.Name == CurtainWallTypeResolution.VariantName(request.TypeName, request.Function, request.EmptyPanels, request.Framing.Suffix, "")
            || live.Name == CurtainWallTypeResolution.VariantName(request.TypeName, request.Function, request.EmptyPanels, "", request.Grid.Suffix)
            || live.Name == CurtainWallTypeResolution.VariantName(request.TypeName, request.Function, request.EmptyPanels, request.Framing.Suffix, request.Grid.Suffix);
    }

    /// <summary>
    /// Whether one live grid direction holds the requested cell count, justification and angle;
    /// a layout that does not classify makes no claim.
    /// </summary>
    private static bool HoldsInstanceGrid(CurtainGridLive live, CurtainGridRequest request)
    {
        // A layout that does not classify accepts any live grid.
        if (CurtainGridLayout.ClassifyLayout(request.Layout) is not { } layout)
        {
            return true;
        }
        // Cell count applies only to count layouts with a positive value. The value is rounded to
        // even, so 4.5 asks for 4 cells and 5.5 for 6.
        if (!CurtainGridLayout.IsDistanceLayout(layout) && !(request.Value <= 0)
            && live.CellCount != (int)Math.Round(request.Value))
        {
            return false;
        }
        if (CurtainGridLayout.ClassifyAlign(request.Justification) is { } align && live.Align != align)
        {
            return false;
        }
        // An unread live angle makes no claim. Otherwise the angles must agree within 0.0001 rad.
        return live.AngleRadians is not { } angle || Math.Abs(angle - request.AngleRadians) < 0.0001;
    }

    /// <summary>
    /// The Elevator's kind decision: its plan position, its height above the base level, the
    /// base level and its type.
    /// </summary>
    private static KindDecision Elevator(CreateElevatorCommand target, UpdateContext context, ElevatorLive live)
    {
        // When the placement field is "origin", position and height are tied to the base level.
        FamilyReverseFieldPlan position = FamilyReversePlacement.Plan(live.Category, isCovering: false, "elevator");
        bool levelJoined = position.PlacementField == "origin";
        (FieldDecision level, InapplicableIntent intent) = LevelField(target.SourceName, "elevator", "Level",
            Statement(target), context.LastWritten is CreateElevatorCommand written ? Statement(written) : null,
            live.BaseLevelId, live.Levels, context, ElementField.BaseLevel, PostsLevel(position, "base_level"), keepAllowed: true);
        // The type is replaceable unless the live element reports that the design type is not in
        // place; an unknown report counts as in place.
        return new KindDecision(
        [
            PositionField(target, context, live.Point,
                command => new PointXY(command.OriginXMeters, command.OriginYMeters),
                twin: levelJoined),
            HeightField(target, context, LevelRelativeZ(live.Point, live.Category, live.BaseLevelId, live.Levels),
                command => command.OriginZMeters,
                twin: levelJoined),
            level,
            TypeField(target, context,
                command => (command.Family, command.TypeName, command.FamilyTypeName, command.Authority),
                type => ElevatorSymbolResolution.Holds(live.Symbol, target with
                {
                    Family = type.Family,
                    TypeName = type.TypeName,
                    FamilyTypeName = type.FamilyTypeName,
                    Authority = type.Authority,
                }, live.LiveFamilyTypeCount),
                replaceable: live.DesignTypeInPlace != false),
        ],
        [intent]);
    }

    private static LevelStatement Statement(CreateElevatorCommand command) => new(command.BaseLevelName, command.BaseElevationMeters);

    /// <summary>
    /// The verdict for the evidence stamps: a refusal that is new or withdrawn is written, an
    /// unchanged one decides nothing, and otherwise the stamps are compared like any field.
    /// </summary>
    private static FieldDecision? EvidenceField<TCommand>(TCommand target, UpdateContext context,
        EvidenceStampPlan? design, EvidenceStampPlan? onRecord, EquatableArray<EvidenceStamp>? live,
        Func<TCommand, EvidenceStampPlan?> planOf) where TCommand : IElementCommand
    {
        // With no stamp design, a write happens only to withdraw a refusal that is still on
        // record.
        if (design is null)
        {
            return onRecord?.Refusal is null
                ? null
                : new FieldDecision(ElementField.Stamps, FieldVerdict.Write, Defined: true);
        }
        // A refusal is written unless the record already holds the same refusal.
        if (design.Refusal is { } refused)
        {
            return onRecord?.Refusal == refused
                ? null
                : new FieldDecision(ElementField.Stamps, FieldVerdict.Write, Defined: true);
        }
        // An empty stamp list counts as no value from the design.
        FieldDecision field = Compare(ElementField.Stamps, target, context, live.HasValue, live,
            command => planOf(command) is { Stamps.Count: > 0 } plan ? plan.Stamps : null, (a, b) => Nullable.Equals(a, b),
            replaceable: true, keepAllowed: true);
        // The stamps may already match, but a refusal on record still has to be overwritten.
        if (field.Verdict == FieldVerdict.Converged && onRecord?.Refusal is not null)
        {
            return field with { Verdict = FieldVerdict.Write };
        }
        // A keep based only on carriers whose text is empty does not keep a person's value. It
        // becomes converged when the record equals the design, and a write otherwise.
        return field.Verdict != FieldVerdict.KeepPersons || live!.Value.Any(stamp => stamp.Text.Length > 0)
            ? field
            : field with { Verdict = onRecord == design ? FieldVerdict.Converged : FieldVerdict.Write };
    }

    /// <summary>
    /// Whether the live carrier array is the one this command would make live at create: a slot
    /// that does not exist, or one holding no stamp.
    /// </summary>
    public static bool CreateStampsSystem(EquatableArray<EvidenceStamp>? carriers) =>
        carriers is not { } live || live.All(stamp => stamp.Text.Length == 0);

    /// <summary>
    /// The plan a redesign is applied from, given what the live model holds: the target itself
    /// when nothing a person set is kept, the target with the evidence stamps taken from the
    /// element's own carrier slots when only stamps are kept, or null when anything else is kept
    /// or the kind has no carrier slots to read.
    /// </summary>
    public static IElementCommand? RebuiltKeeping(IElementCommand target, KeptValues kept, ElementLive live)
    {
        ArgumentNullException.ThrowIfNull(kept);
        // Nothing a person set is kept, so the target applies unchanged.
        if (!kept.KeepsAPersonsValue)
        {
            return target;
        }
        // Anything kept other than stamps, including an unreadable field, cannot be rebuilt
        // around.
        if (kept.Unreadable.Count > 0 || kept.Fields.Any(field => field != ElementField.Stamps))
        {
            return null;
        }
        // Only family and MEP-curve commands carry stamp slots. The live carriers replace the
        // planned stamps, and every other part of the stamp plan is kept.
        return target switch
        {
            CreateFamilyCommand family when family.EvidenceStamps is { } plan
                && live is FamilyLive { EvidenceStamps: { } carried }
                => family with { EvidenceStamps = plan with { Stamps = carried } },
            CreateMepCurveCommand curve when curve.SystemEvidence is { } plan
                && live is MepCurveLive { SystemEvidence: { } carried }
                => curve with { SystemEvidence = plan with { Stamps = carried } },
            _ => null,
        };
    }

    /// <summary>
    /// One parameter intent's value against a live parameter's, by its kind read from the live
    /// element: an intent names a kind, and the parameter holds that kind of value, or the
    /// intent is not held.
    /// </summary>
    private static bool InstanceParameterIntentMatches(EquatableArray<InstanceParameterIntent>? live, EquatableArray<InstanceParameterIntent>? expected)
    {
        // A null list and an empty list are treated the same.
        int expectedCount = expected?.Count ?? 0;
        int liveCount = live?.Count ?? 0;
        if (liveCount == 0)
        {
            return expectedCount == 0;
        }
        if (expectedCount == 0)
        {
            return false;
        }
        // When a name repeats in the expected list, the last entry wins.
        Dictionary<string, InstanceParameterIntent> wanted = new(StringComparer.Ordinal);
        foreach (InstanceParameterIntent intent in expected!.Value)
        {
            wanted[intent.Name] = intent;
        }
        // Every live intent must be expected, with the same kind and value. Expected intents
        // missing from the live list are not checked.
        foreach (InstanceParameterIntent intent in live!.Value)
        {
            if (!wanted.TryGetValue(intent.Name, out InstanceParameterIntent? expectedIntent)
                || expectedIntent is null
                || !string.Equals(intent.Kind, expectedIntent.Kind, StringComparison.Ordinal))
            {
                return false;
            }
            // Numbers match within 0.0001, and a null string equals an empty one. An unknown kind
            // never matches.
            bool matches = intent.Kind switch
            {
                "bool" => intent.BoolValue == expectedIntent.BoolValue,
                "number" => Math.Abs(intent.NumberValue - expectedIntent.NumberValue) <= 0.0001,
                "string" => string.Equals(intent.StringValue ?? "", expectedIntent.StringValue ?? "", StringComparison.Ordinal),
                _ => false,
            };
            if (!matches)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A family path's axis at the elevation of its resolved level, or none when the path or
    /// the level is missing.
    /// </summary>
    private static ElementAxis? AxisOn(CreateFamilyCommand command, IReadOnlyList<LevelCandidate> levels) =>
        command.PathStart is { } start && command.PathEnd is { } end && Statement(command).ResolveIn(levels) is { } level
            ? ElementAxis.Build(start, end, null, RevitLengthUnits.ToMeters(level.ElevationFeet))
            : null;

    private static LevelStatement Statement(CreateFamilyCommand command) => new(command.LevelName, command.LevelElevationMeters);

    /// <summary>
    /// Whether an existing floor's sketch is the one the design would give it. The caller's
    /// boundary is cleaned the way creation cleans it, so the caller is compared with itself
    /// rather than with its own uncleaned outline.
    /// </summary>
    public static FieldVerdict FloorBoundaryVerdict(CreateFloorCommand target, UpdateContext context, IReadOnlyList<PointXYZ>? liveRingFeet, double shortCurveToleranceFeet)
    {
        // A sketch that cannot be read is kept, never overwritten.
        if (liveRingFeet is null)
        {
            return FieldVerdict.KeepUnreadable;
        }
        // The caller's boundary is cleaned with the same short-curve tolerance used at creation
        // before it is compared.
        return Compare(ElementField.Sketch, target, context,
            liveDefined: true, liveRingFeet,
            command => CleanedRingFeet(command.BoundaryMeters, shortCurveToleranceFeet),
            SamePlanRing,
            replaceable: true, keepAllowed: true).Verdict;
    }

    /// <summary>
    /// A footing pad's kind decision. A wall foundation is decided by its kind alone; a pad by
    /// its kind, its pile-cap flag, position, height, level and type.
    /// </summary>
    private static KindDecision FootingPad(CreateFootingCommand target, UpdateContext context, FootingPadLive live)
    {
        // The kind compares the live wall-foundation flag with a "strip" design. It is not
        // replaceable; it changes in place only through the footing pad's rebuild path.
        FieldDecision usage = Compare(ElementField.Kind, target, context,
            liveDefined: true, live.IsWallFoundation, command => command.FootingKind == "strip",
            (a, b) => a == b, replaceable: false, InPlace(ElementField.Kind, FootingPadRebuildOnly));
        // A wall foundation is decided by its kind alone, and it posts no level intent.
        if (live.IsWallFoundation)
        {
            return new KindDecision([usage], []);
        }
        (FieldDecision level, InapplicableIntent intent) = LevelField(target.SourceName, "footing", "Level",
            Statement(target), context.LastWritten is CreateFootingCommand written ? Statement(written) : null,
            live.LevelId, live.Levels, context, ElementField.Level, replaceable: true, keepAllowed: true);
        return new KindDecision(
        [
            usage,
            Compare(ElementField.Stamps, target, context,
                liveDefined: true, live.IsPileCap, command => command.FootingKind == "pile_cap",
                (a, b) => a == b, replaceable: false, keepAllowed: true),
            PositionField(target, context, live.Point,
                command => new PointXY(command.LocationXMeters, command.LocationYMeters),
                twin: true),
            HeightField(target, context,
                LevelRelativeZ(live.Point, ReverseFamilyKind.Footing, live.LevelId, live.Levels),
                command => command.LocationZMeters,
                twin: true),
            level,
            TypeField(target, context, PadTypeRequest,
                request => live.Symbol is not { } symbol || HoldsStructural(symbol, request),
                replaceable: true),
        ],
        [intent]);
    }

    /// <summary>
    /// A Named type request carries zero width and length, while other authorities carry the
    /// design's size.
    /// </summary>
    private static StructuralTypeRequest PadTypeRequest(CreateFootingCommand command) => command.Authority != TypeAuthority.Named
        ? new StructuralTypeRequest(command.Family, command.TypeName, command.WidthMeters, command.LengthMeters,
            null, null, MemberTerms: false, EvidenceStamps: false, MoveWithHost: false)
        : new StructuralTypeRequest(command.Family, command.TypeName, 0, 0,
            null, null, MemberTerms: false, EvidenceStamps: false, MoveWithHost: false);

    private static LevelStatement Statement(CreateFootingCommand command) => new(command.LevelName, command.LevelElevationMeters);

    /// <summary>
    /// A strip Footing's Type is the Family and the name the caller asked for: when the live
    /// element stands in neither, its last write is what the caller would do again, and one
    /// named by neither is one a person chose.
    /// </summary>
    private static FieldDecision StripTypeField(CreateFootingCommand target, CreateFootingCommand? written, UpdateContext context, FamilySymbolInfo? live)
    {
        // The live type may be replaced only when a last write exists that names the same family
        // and type as the target.
        bool replaceable = written is not null && SameIdentity(target, written);
        // A command that names no identity always matches, so an empty identity counts as the
        // caller's.
        FieldMatch actual =
            live is null ? FieldMatch.Unreadable
            : HoldsIdentity(live, target) ? FieldMatch.Caller
            : IsLastWrite<CreateFootingCommand>(context, written is null ? null : new Written<CreateFootingCommand>(written), last => HoldsIdentity(live, last)) ? FieldMatch.Record
            : FieldMatch.Foreign;
        return new FieldDecision(ElementField.Type, Verdict(actual, replaceable, defined: true, context.Intent), Defined: true);
    }

    /// <summary>
    /// The live strip-footing symbol stands in the identity the caller named, matched exactly;
    /// a command that names no identity claims none.
    /// </summary>
    private static bool HoldsIdentity(FamilySymbolInfo live, CreateFootingCommand command) =>
        command.Family.IsEmpty && command.TypeName.IsEmpty
        || FamilyIdentitySelection.MatchExact(command.Family.Value, command.TypeName.Value, [live]) is not null;

    private static bool SameIdentity(CreateFootingCommand a, CreateFootingCommand b) => a.Family == b.Family && a.TypeName == b.TypeName;

    /// <summary>
    /// A structural framing's kind decision: its role, level, location line, type, material,
    /// fire rating and structural usage.
    /// </summary>
    private static KindDecision Framing(IElementCommand target, UpdateContext context, FramingLive live)
    {
        // Only beams and braces may reach this method; any other kind throws.
        FramingDesign design = FramingDesign.Of(target) ?? throw new ArgumentException($"a {target.Kind} is not a beam or a brace", nameof(target));
        FramingDesign? written = FramingDesign.Of(context.LastWritten);
        (FieldDecision level, InapplicableIntent intent) = LevelField(target.SourceName, target.Kind, "Reference Level",
            design.Level, written?.Level, live.LevelId, live.Levels, context, ElementField.Level, replaceable: true, keepAllowed: true);
        FieldDecision type = StructuralTypeField(FramingTypeRequest(design), WrittenOf(written, FramingTypeRequest), context, live.Symbol);
        FieldDecision[] fields =
        [
            Compare(ElementField.Kind, context, hasDesign: true, live.Role, design.Role, WrittenOf(written, framing => framing.Role), (a, b) => a == b,
                replaceable: false, InPlace(ElementField.Kind, FramingRebuildOnly)),
            level,
            LineField(LocationLineRule.Joined, live.AxisFeet, AxisOn(design, live.Levels), written is null ? null : AxisOn(written, live.Levels), context),
            type,
            InstanceStructuralMaterialField(design.Material, written?.Material, live.Material, live.Symbol.Placed, type, context.Intent),
            InstanceFireRatingField((IFireRatedInstanceCommand)target, context, live.FireRatingHours),
            StructuralUsageField(design, written, live.StructuralUsage, context),
        ];
        // A retype that replaces the line can mark every field.
        return new KindDecision(RetypeReplacesLine(fields, live), [intent]);
    }

    /// <summary>
    /// Where the live centroid sits off the location curve and a field's retype replaces the
    /// line, every field is marked as one the retype replaces.
    /// </summary>
    private static FieldDecision[] RetypeReplacesLine(FieldDecision[] fields, FramingLive live)
    {
        // With no centroid offset, or an offset of exactly zero, the fields stand as given.
        if (live.CentroidAboveCurveMeters is not { } centroid || centroid == 0)
        {
            return fields;
        }
        // The retype flag goes on every field only when some field's effect replaces the line,
        // drives the stored value and sits at the bound.
        return fields.Any(field => field.Effect is { RetypeReplacesLine: true, DrivesStored: true, AtBound: true })
            ? fields.Select(field => field with
            {
                TurnReplaces = true,
            }).ToArray()
            : fields;
    }

    /// <summary>
    /// The framing's axis at the elevation of its resolved level, or none when the level does
    /// not resolve.
    /// </summary>
    private static ElementAxis? AxisOn(FramingDesign framing, IReadOnlyList<LevelCandidate> levels) =>
        framing.Level.ResolveIn(levels) is { } level ? framing.Axis(RevitLengthUnits.ToMeters(level.ElevationFeet)) : null;
}
