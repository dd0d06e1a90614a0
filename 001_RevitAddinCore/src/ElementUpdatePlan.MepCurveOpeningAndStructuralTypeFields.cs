/*
 * Decides, field by field, whether a live Revit element still carries what the design asks for,
 * covering structural framing usage and type, duct and pipe runs, and door and window openings.
 * Each field builder weighs three values: the current design, the design last written (taken from
 * UpdateContext.LastWritten), and what Revit reports now. It reduces them to a FieldMatch, then
 * hands that match to Verdict together with whether the design equals the last write, which yields
 * a FieldDecision. MepCurve gathers such decisions into a KindDecision. The small equality helpers
 * near the end supply the comparisons these builders use.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public static partial class ElementUpdatePlan
{
    /// <summary>
    /// The design's structural usage against the one Revit reports. A design that
    /// states no usage has nothing to place and converges.
    /// </summary>
    private static FieldDecision StructuralUsageField(FramingDesign design, FramingDesign? written, StructuralFramingUsage? live, UpdateContext context)
    {
        // With no usage stated, the verdict is Converged whatever Revit holds.
        if (design.Usage is not { } held)
        {
            return new(ElementField.StructuralUsage, FieldVerdict.Converged, true);
        }

        // lastWritten is null only when there was no prior design; otherwise it wraps the prior
        // usage, which may itself be null.
        Written<StructuralFramingUsage?>? lastWritten = written == null ? null : new(written.Usage);
        FieldMatch match;
        if (live is { } heldByRevit)
        {
            // A live usage that differs from the design is blamed on the last write, and so
            // Differs, in two cases: the prior design stated no usage, or IsLastWrite accepts that
            // the prior usage equals what Revit holds. Any other live value is
            // KeepsCurrentPersons. For example, with design Beam, live Girder and prior Girder,
            // the result is Differs.
            match = heldByRevit == held
                ? FieldMatch.Converged
                : (written is { Usage: null }) ||
                    IsLastWrite<StructuralFramingUsage?>(context, lastWritten, value => value == heldByRevit)
                        ? FieldMatch.Differs
                        : FieldMatch.KeepsCurrentPersons;
        }
        else
        {
            // Revit reported no usage, so nothing can be compared.
            match = FieldMatch.Unreadable;
        }

        // The intended flag is true only when a prior design exists and its usage equals the one
        // now held.
        return new(
            ElementField.StructuralUsage,
            Verdict(match, (written != null && written.Usage == held), true, context.Intent),
            true);
    }

    /// <summary>
    /// The material class may be null. The final argument is always false for framing.
    /// </summary>
    private static StructuralTypeRequest FramingTypeRequest(FramingDesign framing) =>
        new(
            framing.Family,
            framing.TypeName,
            framing.WidthMeters,
            framing.DepthMeters,
            framing.ISection,
            framing.Material?.Class,
            framing.RequiresRectangularSection,
            framing.RequiresSectionProof,
            false);

    /// <summary>
    /// Returns null when no prior design exists, so callers can tell "never written" apart from
    /// "written as null".
    /// </summary>
    private static Written<T>? WrittenOf<T>(FramingDesign? written, Func<FramingDesign, T> of) =>
        written == null ? null : new(of(written));

    /// <summary>
    /// Whether a legacy framing run places its centroid line where the design describes
    /// its top line. Only a recompute whose context does not already show the last write
    /// qualifies, with a prior design, a top justification and a nonzero centroid offset.
    /// <para>
    /// The live curve must match the prior design's axis once joins are accounted for,
    /// while the live centroid axis must disagree with the current design's axis.
    /// </para>
    /// </summary>
    public static bool CentersLegacyFraming(IElementCommand target, UpdateContext context, FramingRawPlacement raw)
    {
        // Every guard below returns false as soon as one precondition is missing, so a true result
        // needs all of them.
        ArgumentNullException.ThrowIfNull(raw);
        if (FramingDesign.Of(target) is not { } design) { return false; }
        // Only a design-originated recompute qualifies, and only while Revit does not already show
        // the last write.
        if (context.Intent != WriteIntent.DesignOriginated || context.RevitShowsLastWrite) { return false; }
        if (FramingDesign.Of(context.LastWritten) is not { } anchor) { return false; }
        // The run must be top-justified and have a known centroid offset.
        if (raw.Justification != FramingZJustification.Top || raw.Offset.CentroidAboveCurveMeters is not { } centroid) { return false; }
        // A zero offset makes the centroid line and the top line coincide, so there is no shift to
        // detect.
        if (centroid == 0) { return false; }
        // Both the live curve and the prior design's axis, resolved on the live levels, are
        // needed.
        if (raw.CurveFeet is not { } liveFeet || AxisOn(anchor, raw.Levels) is not { } anchorFeet) { return false; }
        // The live curve must still be the run last written, judged with joins allowed.
        if (!LocationLineRule.Joined.MatchesAfterJoins(liveFeet, anchorFeet)) { return false; }
        // True when the live curve, shifted to its centroid by the offset, no longer matches the
        // current design's axis.
        return !LocationLineRule.Joined.Matches(FramingSectionAxis.ToCentroid(liveFeet, raw.Offset), AxisOn(design, raw.Levels));
    }

    /// <summary>
    /// The peer key for a host without a name: its element id after a '#'.
    /// </summary>
    public static string UnnamedPeer(long elementId) => $"#{elementId}";

    /// <summary>
    /// Builds the decisions for a duct or pipe run. The level decision arrives paired with an
    /// inapplicable intent, and that intent is returned in both branches of the result.
    /// </summary>
    private static KindDecision MepCurve(CreateMepCurveCommand target, UpdateContext context, MepCurveLive live)
    {
        var anchored = context.LastWritten as CreateMepCurveCommand;
        // Ducts and pipes use different field sets, and the chosen set is handed to the Kind
        // comparison through InPlace.
        ElementField[] localRebuild = target.Curve == MepCurveKind.Duct ? DuctRebuildOnly : MepCurveRebuildOnly;
        var source = target.SourceName;
        var kind = target.Kind;
        var axis = "Reference Level";
        var level = new LevelStatement(target.LevelName, target.LevelElevationMeters);
        // The prior level statement is null whenever the last write was not a
        // CreateMepCurveCommand.
        var (levelDecision, inapplicable) = LevelField(source, kind, axis, level, anchored == null ? null : new LevelStatement(anchored.LevelName, anchored.LevelElevationMeters), live.LevelId, live.Levels, context, ElementField.Level);
        var @fixed = new[]
        {
            Compare<CreateMepCurveCommand, string>(ElementField.Kind, target, context, true, live.Type?.Detail, ShapeOf, string.Equals, true, InPlace(ElementField.Kind, localRebuild)),
            levelDecision,
            LineField(LocationLineRule.Joined, live.AxisFeet, AxisOn(target, live.Levels), anchored == null ? null : AxisOn(anchored, live.Levels), context),
            Compare<CreateMepCurveCommand, string>(ElementField.NominalSize, target, context, true, live.Type?.Name, run => MepRevitChoices.CurveType(live.Types, run) ?? live.Type?.Name, string.Equals),
            Compare<CreateMepCurveCommand, MepSection>(ElementField.Section, target, context, true, live.Section, SectionOf, (a, b) => a.Same(b)),
            Compare<CreateMepCurveCommand, MepSection>(ElementField.Insulation, target, context, true, live.Insulation, InsulationOf, (a, b) => a.Same(b)),
            Compare<CreateMepCurveCommand, string>(ElementField.Network, target, context, true, LiveNetwork(live), run => DesignNetwork(run, live), string.Equals, true, live.CanDisconnectFixtureJoints),
        };

        // Evidence is appended only when UncarriedSystemEvidence.Unjudged is false and
        // EvidenceField yields a decision; otherwise the fixed fields stand alone.
        var evidence = UncarriedSystemEvidence.Unjudged(target, live)
            ? null
            : EvidenceField(target, context, target.SystemEvidence, anchored?.SystemEvidence, live.SystemEvidence, run => run.SystemEvidence);
        return evidence is { } decision
            ? new([.. @fixed, decision], [inapplicable])
            : new(@fixed, [inapplicable]);
    }

    /// <summary>
    /// The curve's shape as read from the run itself: the duct's shape for a duct,
    /// empty for a pipe.
    /// </summary>
    public static string ShapeOf(CreateMepCurveCommand run) =>
        run.Curve == MepCurveKind.Duct ? run.Shape.ToString() : string.Empty;

    /// <summary>
    /// Compared with MepSection.Same against the live section.
    /// </summary>
    private static MepSection SectionOf(CreateMepCurveCommand run) =>
        new(run.DiameterMeters, run.WidthMeters, run.HeightMeters);

    /// <summary>
    /// Reuses MepSection with no diameter: insulation thickness goes in the width slot and lining
    /// thickness in the height slot.
    /// </summary>
    private static MepSection InsulationOf(CreateMepCurveCommand run) =>
        new(null, run.InsulationThicknessMeters, run.LiningThicknessMeters);

    /// <summary>
    /// Returns null when the run's level cannot be resolved among the live levels.
    /// </summary>
    private static ElementAxis? AxisOn(CreateMepCurveCommand run, IReadOnlyList<LevelCandidate> levels)
    {
        if (new LevelStatement(run.LevelName, run.LevelElevationMeters).ResolveIn(levels) is not { } level)
        {
            return null;
        }

        // Subtracting the design's level elevation makes Z level-relative, and Build then re-bases
        // it on the resolved level's live elevation. For example, a start Z of 4.5 m on a 3.0 m
        // level becomes 1.5 m, which is then measured from wherever that level sits in Revit.
        var start = run.StartMeters with { Z = run.StartMeters.Z - run.LevelElevationMeters };
        var end = run.EndMeters with { Z = run.EndMeters.Z - run.LevelElevationMeters };
        return ElementAxis.Build(start, end, null, RevitLengthUnits.ToMeters(level.ElevationFeet));
    }

    /// <summary>
    /// Only connector indices 0 and 1, the run's two ends, take part.
    /// </summary>
    private static string LiveNetwork(MepCurveLive live) =>
        Network(live.SystemTypeName, live.Joints.Where(joint => joint.ConnectorIndex < 2));

    private static string DesignNetwork(CreateMepCurveCommand run, MepCurveLive live)
    {
        // When the curve has no unstated classification, the live system type is used as is.
        // Otherwise the design system is mapped onto a live system type, falling back to the live
        // name if no match is found.
        var systemType = MepRevitChoices.UnstatedClassification(run.Curve) == null
            ? live.SystemTypeName
            : MepRevitChoices.SystemType(live.SystemTypes, run.System, run.Curve) ?? live.SystemTypeName;
        // Design joints are filtered to mirror the live side: ends only, supported kinds only, and
        // peers already bound in Revit.
        return Network(
            systemType,
            run.Joints
                .Where(joint => joint.ConnectorIndex < 2 && joint.Kind != MepJointKind.Unsupported && live.BoundPeers.Contains(joint.PeerSourceName))
                .Select(joint => new MepLiveJoint(joint.ConnectorIndex, joint.PeerSourceName)));
    }

    /// <summary>
    /// Builds a canonical string so that the design and live networks compare with string.Equals.
    /// Duplicate joints are dropped and joints are sorted ordinally after the system type. For
    /// example, Supply with joints (1,B) and (0,A) gives "Supply|0:A|1:B".
    /// </summary>
    private static string Network(string systemType, IEnumerable<MepLiveJoint> joints) =>
        string.Join("|", joints.Distinct().Select(joint => $"{joint.ConnectorIndex}:{joint.Peer}").Order(StringComparer.Ordinal).Prepend(systemType));

    /// <summary>
    /// Doors contribute only the facing flip.
    /// </summary>
    private static FieldDecision[] DoorFields(CreateOpeningCommand target, UpdateContext context, OpeningLive live) =>
        [Flip(ElementField.FacingFlip, target, context, live.FacingFlipped, command => command.FacingFlipped)];

    /// <summary>
    /// Returns null when the opening states no level elevation, so no level field is produced.
    /// </summary>
    private static (FieldDecision Level, InapplicableIntent? Inapplicable)? OpeningLevel(CreateOpeningCommand target, CreateOpeningCommand? written, UpdateContext context, OpeningLive live) =>
        StatedLevel(target) is { } level
            ? LevelField(target.SourceName, target.Kind, "Level", level, written == null ? null : StatedLevel(written), live.LevelId, live.Levels, context, ElementField.Level)
            : null;

    private static LevelStatement? StatedLevel(CreateOpeningCommand command) =>
        command.LevelElevationMeters is { } elevation ? new(command.LevelName, elevation) : null;

    /// <summary>
    /// Windows compare plan position only, ignoring Z. The final flag is false for openings that
    /// fill a curtain cell.
    /// </summary>
    private static FieldDecision OpeningPosition(CreateOpeningCommand? written, UpdateContext context, OpeningLive live) =>
        RiderPosition(
            live.Placement,
            live.DesignPlacement,
            live.LastWrittenPlacement,
            written != null,
            context,
            live.IsWindow ? SamePlanPoint : SamePoint,
            !live.FillsCurtainCell);

    private static FieldDecision Flip(ElementField field, CreateOpeningCommand target, UpdateContext context, bool? live, Func<CreateOpeningCommand, bool> of)
    {
        // When Revit gives no reading, the verdict is KeepPersons if the last written value
        // differs from the design, and Converged otherwise.
        if (live == null)
        {
            return new(field, WrittenValue<CreateOpeningCommand, bool>(context, of) is { } written && written.Value != of(target) ? FieldVerdict.KeepPersons : FieldVerdict.Converged, true);
        }

        // Null-aware equality: two nulls match, but null never matches false.
        return Compare<CreateOpeningCommand, bool?>(field, target, context, true, live, command => of(command), (a, b) => a.GetValueOrDefault() == b.GetValueOrDefault() && a.HasValue == b.HasValue);
    }

    private static FieldDecision MarkField(CreateOpeningCommand target, UpdateContext context, OpeningLive live)
    {
        var anchor = WrittenValue<CreateOpeningCommand, string?>(context, command => command.Mark);
        var agreed = anchor is { } anchored && anchored.Value == target.Mark;
        Func<string, bool> laterWriteOwnsIt = value => live.Mark == value;
        // A live mark equal to the design is Converged only while IfcTagHoldsMark is true;
        // otherwise it still counts as Differs. A differing mark is Differs when the last write
        // owns it, and KeepsCurrentPersons otherwise.
        var match = live.Mark switch
        {
            null => FieldMatch.Unreadable,
            _ when live.Mark == target.Mark && !live.IfcTagHoldsMark => FieldMatch.Differs,
            _ when live.Mark == target.Mark => FieldMatch.Converged,
            _ when IsLastWrite(context, anchor, laterWriteOwnsIt) => FieldMatch.Differs,
            _ => FieldMatch.KeepsCurrentPersons,
        };
        // agreed requires a recorded last write whose mark equals the design's mark.
        return new(ElementField.Mark, Verdict(match, agreed, true, context.Intent), true);
    }

    private static FieldDecision OpeningTypeField(CreateOpeningCommand target, CreateOpeningCommand? written, UpdateContext context, OpeningLive live)
    {
        // rebuild means the prior request is the same type request as the current one.
        var rebuild = written is not null && OpeningTypeFit.SameRequest(target, written);
        var holds = OpeningTypeFit.HoldsTheDesign(live.Symbol, target, written, live.FillsCurtainCell);
        // The live type is attributed to the last write if the type shows it, or, with no prior
        // opening, if Revit shows the last write, or if the prior create could have placed the
        // live symbol.
        var anchored = live.TypeShowsLastWrite ||
            (written is null
                ? context.RevitShowsLastWrite
                : OpeningTypeFit.CreateCouldHavePlaced(live.Symbol, written, live.FillsCurtainCell));
        // Holding the design, or an unchanged request already placed, is Converged. A last-write
        // symbol that no longer fits is Differs. Anything else is treated as someone else's
        // choice.
        var match = holds || (rebuild && anchored) ? FieldMatch.Converged
            : anchored ? FieldMatch.Differs
            : FieldMatch.KeepsCurrentPersons;
        return new(ElementField.Type, Verdict(match, rebuild, true, context.Intent), true);
    }

    private static FieldDecision StampsField(CreateOpeningCommand target, UpdateContext context, OpeningLive live, FieldDecision type)
    {
        // Stamps count as readable only when anchored: the last write was an opening, Revit shows
        // that write, or the stamps already equal the design's.
        var anchored = context.LastWritten is CreateOpeningCommand || context.RevitShowsLastWrite || live.Stamps == OpeningStampedFacts.Of(target);
        var stamp = Compare<CreateOpeningCommand, OpeningStampedFacts>(
            ElementField.Stamps, target, context, live.Stamps != null && anchored, live.Stamps, OpeningStampedFacts.Of, (a, b) => a == b);
        // Applies to non-window openings only: the type is being kept and the stored stamps follow
        // a different mechanism than the design's.
        var ruledByTheParentWall =
            type.Verdict is FieldVerdict.KeepPersons or FieldVerdict.KeepUnreadable &&
            !target.IsWindow && live.Stamps is { } stored && !stored.SameMechanism(OpeningStampedFacts.Of(target));
        // In that case a Write verdict is downgraded to the type's keep verdict, so stamps are
        // never rewritten while the type stays.
        return stamp.Verdict is FieldVerdict.Write && ruledByTheParentWall ? stamp with { Verdict = type.Verdict } : stamp;
    }

    /// <summary>
    /// A null on either side never counts as the same id.
    /// </summary>
    private static bool SameId(long? a, long? b) => a is { } left && b is { } right && left == right;

    /// <summary>
    /// Either side null is unequal; coordinates must agree within NoOpToleranceFeet.
    /// </summary>
    private static bool SamePoint(PointXYZ? a, PointXYZ? b) =>
        a is { } left && b is { } right
        && RevitLengthUnits.CoincidentFeet(left.X, left.Y, left.Z, right.X, right.Y, right.Z, RevitLengthUnits.NoOpToleranceFeet);

    /// <summary>
    /// Z is forced to zero on both sides, so only plan position matters.
    /// </summary>
    private static bool SamePlanPoint(PointXYZ? a, PointXYZ? b) =>
        a is { } left && b is { } right
        && RevitLengthUnits.CoincidentFeet(left.X, left.Y, 0, right.X, right.Y, 0, RevitLengthUnits.NoOpToleranceFeet);

    /// <summary>
    /// Always planned as a non-covering placement.
    /// </summary>
    private static FamilyReverseFieldPlan ReversePlanOf(ReverseFamilyKind category) =>
        FamilyReversePlacement.Plan(category, isCovering: false);

    private static bool PostsLevel(FamilyReverseFieldPlan plan, string designField) =>
        plan.LevelRefs.Any(level => level.Field == designField);

    /// <summary>
    /// Position is readable only when a live point exists; default is passed as a placeholder when
    /// it does not.
    /// </summary>
    private static FieldDecision PositionField<TCommand>(TCommand target, UpdateContext context, PointPlacementLive? point, Func<TCommand, PointXY> of, bool twin)
        where TCommand : IElementCommand =>
        Compare<TCommand, PointXY>(ElementField.Position, target, context, point != null, point is null ? default : new(point.XMeters, point.YMeters), of, SamePoint, twin, point != null);

    private static FieldDecision HeightField<TCommand>(TCommand target, UpdateContext context, double? liveHeightMeters, Func<TCommand, double?> of, bool twin)
        where TCommand : IElementCommand =>
        Compare(ElementField.Height, target, context, liveHeightMeters is not null, liveHeightMeters, of, SameLength, twin, liveHeightMeters is not null);

    /// <summary>
    /// The field is in place only when both inPlace and replaceable hold.
    /// </summary>
    private static FieldDecision TypeField<TCommand, TRequest>(TCommand target, UpdateContext context, Func<TCommand, TRequest> requestOf, Func<TRequest, bool> holds, bool inPlace = true, bool replaceable = true)
        where TCommand : IElementCommand =>
        TypeField(requestOf(target), WrittenValue<TCommand, TRequest>(context, requestOf), context, holds, inPlace && replaceable);

    private static FieldDecision TypeField<TRequest>(TRequest design, Written<TRequest>? lastWritten, UpdateContext context, Func<TRequest, bool> holds, bool inPlace = true)
    {
        // intended requires a recorded last write equal to the design under the type's default
        // equality.
        var intended = lastWritten is { } written && EqualityComparer<TRequest>.Default.Equals(design, written.Value);
        var match = holds(design) ? FieldMatch.Converged
            : IsLastWrite(context, lastWritten, holds) ? FieldMatch.Differs
            : FieldMatch.KeepsCurrentPersons;
        // Unlike the other fields here, false is passed as Verdict's third argument.
        return new(ElementField.Type, Verdict(match, intended, false, context.Intent), inPlace);
    }

    /// <summary>
    /// Returns null when there is no point or when levelId matches no listed level, because
    /// FirstOrDefault on double? yields null.
    /// </summary>
    private static double? LevelRelativeZ(PointPlacementLive? point, ReverseFamilyKind category, long? levelId, IReadOnlyList<LevelCandidate> levels) =>
        point == null
            ? null
            : levels.Where(level => level.Id == levelId).Select(level => (double?)PointHeightFrame.AboveLevel(point.ZMeters, category, RevitLengthUnits.ToMeters(level.ElevationFeet))).FirstOrDefault();

    /// <summary>
    /// A circular request is satisfied by a circular live section, or by naming a family or a type
    /// outright.
    /// </summary>
    private static bool HoldsStructural(LiveSymbol live, StructuralTypeRequest request) =>
        HonorsIdentity(live, request) &&
        HasSize(live, request) &&
        (!request.IsCircularSection ||
            live.IsCircularSection ||
            !(request.Family.IsEmpty && request.TypeName.IsEmpty));

    private static FieldDecision StructuralTypeField(
        StructuralTypeRequest design,
        Written<StructuralTypeRequest>? lastWritten,
        UpdateContext context,
        LiveSymbol live)
    {
        var intended = lastWritten is { } written && design.Equals(written.Value);
        // touched is true when the recorded placement has a type uid that differs from the live
        // symbol's.
        var touched =
            live.Placed is { TypeUid.Length: > 0 } placed &&
            placed.TypeUid != live.TypeUid;
        // The recorded placement must still describe the live symbol, and a last write that
        // required section proof must also still have its size.
        var placedByFennoRa = live.Placed?.StillDescribes(live) == true &&
            (lastWritten is not { Value.RequiresSectionProof: true } anchored || HasSize(live, anchored.Value));
        // The checks run in order. The design held (with class agreement unless intended) gives
        // Converged. An intended design that was placed, or placed untouched as catalog, also
        // gives Converged. An untouched symbol that IsLastWrite links to the last request gives
        // Differs. Anything else is KeepsCurrentPersons.
        var match = HoldsStructural(live, design)
                && (intended || HasClass(live, design))
            ? FieldMatch.Converged
            : intended && (placedByFennoRa || (!touched && PlacedAsCatalog(live, design)))
            ? FieldMatch.Converged
            : !touched && IsLastWrite(context, lastWritten, last =>
                placedByFennoRa || HoldsStructural(live, last) ||
                (NamesOneType(last) && PlacedAsCatalog(live, last)))
            ? FieldMatch.Differs
            : FieldMatch.KeepsCurrentPersons;
        return new(ElementField.Type, Verdict(match, intended, false, context.Intent), true);
    }

    /// <summary>
    /// The class matters only when the request names neither a family nor a type name.
    /// </summary>
    private static bool HasClass(LiveSymbol live, StructuralTypeRequest request) =>
        request.Class is not { } wanted || !request.Family.IsEmpty || !request.TypeName.IsEmpty || live.FamilyClass == wanted;

    /// <summary>
    /// Catalog placement: no section proof is required, and the size is neither writable nor
    /// minted.
    /// </summary>
    private static bool PlacedAsCatalog(
        LiveSymbol live,
        StructuralTypeRequest request) =>
        !request.RequiresSectionProof &&
        !live.SizeWritable &&
        !live.MintedByFennoRa &&
        HonorsIdentity(live, request);

    private static bool NamesOneType(StructuralTypeRequest request) =>
        !request.Family.IsEmpty && !request.TypeName.IsEmpty;

    /// <summary>
    /// An empty family or type name acts as a wildcard. The type name is compared after
    /// AuthoredTypeName normalizes minted names.
    /// </summary>
    private static bool HonorsIdentity(LiveSymbol live, StructuralTypeRequest request) =>
        (request.Family.IsEmpty || live.FamilyName == request.Family.Value) &&
        (request.TypeName.IsEmpty || SymbolTypeMint.AuthoredTypeName(live.Name, live.MintedByFennoRa) == request.TypeName.Value);

    /// <summary>
    /// Proof requests use StructuralSectionProof. Otherwise the size holds when SymbolParamPlan
    /// finds no parameter left to change.
    /// </summary>
    private static bool HasSize(LiveSymbol live, StructuralTypeRequest request) =>
        request.RequiresSectionProof
            ? StructuralSectionProof.MatchesFraming(
                live,
                request.WidthMeters,
                request.HeightMeters,
                request.ISection,
                request.RequiresRectangularSection)
            : SymbolParamPlan.Plan(
                request.WidthMeters,
                request.HeightMeters,
                live.WidthMeters,
                live.HeightMeters,
                request.ISection,
                live.ISection).Count == 0;

    /// <summary>
    /// Plan-position equality in meters, using SameLengthMeters on X and Y separately.
    /// </summary>
    private static bool SamePoint(PointXY a, PointXY b) =>
        RevitLengthUnits.SameLengthMeters(a.X, b.X) && RevitLengthUnits.SameLengthMeters(a.Y, b.Y);
}
