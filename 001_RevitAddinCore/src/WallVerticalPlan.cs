using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// The wall's vertical design in the shape the forward pass carries to Revit: whether the top binds
/// to a level, which level and at what elevation, the height the wall is created at, and its top
/// offset. Also holds the decisions that relate the design's base and top to the levels of an open
/// model, and the findings reported when a top cannot be applied.
/// </summary>
public readonly record struct WallVerticalPlan(
    bool BindsTopLevel,
    LevelRef TopLevel,
    double TopElevationMeters,
    double CreateHeightMeters,
    double TopOffsetMeters)
{
    /// <summary>
    /// The smallest vertical extent, one millimetre, that a resolved top must leave above the base.
    /// A resolved top closer than this to the base has no height to bind and is refused.
    /// </summary>
    public const double MinimumLevelSeparationMeters = 0.001;

    /// <summary>
    /// Tolerance on how far a wall's measured Top Offset may sit from the design's declared
    /// <c>TopOffset</c> before the difference counts as a human edit rather than the round trip's own
    /// readback.
    /// </summary>
    public const double TopOffsetToleranceMeters = 1.0 / 1000;

    /// <summary>
    /// The top binds only when a level is named, its elevation is not NaN and there is no profile.
    /// Otherwise TopLevel is Empty and the elevation NaN, so no stale level leaks through. Height
    /// and top offset are carried either way.
    /// </summary>
    public static WallVerticalPlan For(CreateWallCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A profile-road run is a SLOPED wall (owner, 2026-07-17): its vertical extent is the
        // centerline's own grade, not a declared rise, and there is no single declared top for
        // a top constraint to bind — the plan-owned scalar height carries that grade, the same
        // height-wall path a flat wall uses.
        bool bindsTopLevel = !command.TopLevelName.IsEmpty &&
            !double.IsNaN(command.TopElevationMeters) &&
            command.ElevationProfile is null;
        return new(
            bindsTopLevel,
            bindsTopLevel ? command.TopLevelName : LevelRef.Empty,
            bindsTopLevel ? command.TopElevationMeters : double.NaN,
            command.HeightMeters,
            command.TopOffsetMeters);
    }

    /// <summary>
    /// Whether a resolved top leaves at least <see cref="MinimumLevelSeparationMeters"/> of vertical
    /// extent above the base. Every acceptance of a resolved top level goes through this one predicate.
    /// </summary>
    public static bool AcceptsResolvedTopLevel(double baseElevationMeters, double topElevationMeters) =>
        topElevationMeters - baseElevationMeters >= MinimumLevelSeparationMeters;

    /// <summary>
    /// The vertical extent of a centerline elevation profile: null for fewer than three points,
    /// for a non-finite elevation, or for a span below <see cref="MinimumLevelSeparationMeters"/>,
    /// which is read as a flat road.
    /// </summary>
    public static double? ProfileSpanMeters(IReadOnlyList<PointXY>? profile)
    {
        // A null profile, or one with fewer than three points, has no span.
        if (profile is not { Count: >= 3 })
        {
            return null;
        }

        // A non-finite elevation (NaN/Infinity) is not a grade: a single poisoned vertex would
        // otherwise pin the span to NaN.
        double minimum = double.PositiveInfinity;
        // Starting at plus and minus infinity lets the first vertex set both bounds.
        double maximum = double.NegativeInfinity;
        foreach (var vertex in profile)
        {
            if (!double.IsFinite(vertex.Y))
            {
                return null;
            }

            if (vertex.Y < minimum) minimum = vertex.Y;
            if (vertex.Y > maximum) maximum = vertex.Y;
        }

        double span = maximum - minimum;
        // Elevations 10.0, 10.0004 and 10.0002 give 0.0004 m, below 1 mm, so the road reads as
        // flat (null). Elevations 10.0 and 12.5 give 2.5.
        return span >= MinimumLevelSeparationMeters ? span : null;
    }

    /// <summary>
    /// Resolves the design's top constraint against the open model's levels and the forward pass's
    /// one live identity. The vertical analog of the base-level decision but a distinct contract:
    /// the base is mandatory Revit structure and never a "missing optional", while a top level that
    /// does not exist yet is recorded beside the wall and retried on its next update (R5).
    /// </summary>
    public static LevelConstraintDecision DecideTopLevel(
        IReadOnlyList<LevelCandidate> levels,
        CreateWallCommand target,
        long? liveTopLevelId,
        UpdateContext context,
        LastWrittenLevel? recordedTop)
    {
        // This is null both for a wall with no top and for a partly stated one, such as a named
        // level with a NaN elevation. The test below separates the two.
        var topStatement = TopStatement(target);
        // A profile wall binds no top, and neither does a partly stated top that did not resolve;
        // a design with no top at all still goes to the rebind decision.
        if (target.ElevationProfile is not null
            || (topStatement is null
                && !(target.TopLevelName.IsEmpty && double.IsNaN(target.TopElevationMeters))))
        {
            return LevelConstraintDecision.NothingToBind;
        }

        // R10's three states. The record's own resolution may vanish (topmost level deleted); that
        // is a cleared constraint, updated by rebind, never by replay.
        LastWrittenLevel? lastWritten = context.LastWritten is CreateWallCommand written
            ? recordedTop ?? LastWrittenLevel.Resolved(levels, BoundTop(levels, written))
            : null;

        // lastWritten is null when the last write was not a wall command. When it was, a recorded
        // top takes precedence over recomputing one from that command.
        return LevelConstraintRebind.Decide(
            levels, topStatement, liveTopLevelId, lastWritten, context.Intent, context.RevitShowsLastWrite);
    }

    /// <summary>
    /// The statement a wall's own command last resolved: its bound top. Null when
    /// the command was unconnected, its base or top level did not exist, or the pair left no
    /// height to bind.
    /// </summary>
    private static LevelStatement? BoundTop(
        IReadOnlyList<LevelCandidate> levels, CreateWallCommand written)
    {
        if (TopStatement(written) is not { } top)
        {
            return null;
        }

        // The base is the one this wall resolved its top against.
        if (BaseStatement(written).ResolveIn(levels) is not { } baseLevel
            || top.ResolveIn(levels) is not { } resolved
            || !AcceptsResolvedTopLevel(
                RevitLengthUnits.ToMeters(baseLevel.ElevationFeet),
                RevitLengthUnits.ToMeters(resolved.ElevationFeet)))
        {
            // No resolution is returned when either level is absent from the model, or when the
            // top sits less than 1 mm above the base. Elevations are converted from feet so they
            // compare against the metre threshold.
            return null;
        }

        return top;
    }

    /// <summary>
    /// Resolves the base level the same way the top constraint resolves, through the same shared
    /// R10/R11 predicate — differing only in being <em>mandatory</em>: the base is Revit
    /// structural geometry, not an optional Property, so its level must be bound — it is how Revit
    /// places the wall at all.
    /// </summary>
    public static LevelConstraintDecision DecideBaseLevel(
        IReadOnlyList<LevelCandidate> levels,
        CreateWallCommand target,
        long? liveBaseLevelId,
        UpdateContext context,
        LastWrittenLevel? recordedBase)
    {
        // The base has no NothingToBind path: its statement always reaches the rebind decision.
        ArgumentNullException.ThrowIfNull(target);

        LastWrittenLevel? lastWritten = context.LastWritten is CreateWallCommand written
            ? recordedBase ?? LastWrittenLevel.Resolved(levels, BaseStatement(written))
            : null;

        return LevelConstraintRebind.Decide(
            levels, BaseStatement(target), liveBaseLevelId, lastWritten, context.Intent,
            context.RevitShowsLastWrite);
    }

    /// <summary>The design's base statement — the one the mandatory base bind resolves and the
    /// R10 rebind evidence recomputes from the command the last write carried.</summary>
    public static LevelStatement BaseStatement(CreateWallCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return new(command.BaseLevelName, command.BaseElevationMeters);
    }

    /// <summary>
    /// The design's top statement, or null when it has none — <c>kind: unconnected</c>
    /// and centerline profiles. <see cref="WallVerticalPlan.For"/> already withholds
    /// <c>TopLevelName</c> for those; the level statement records that implication rather than
    /// repeating the check at each caller.
    /// </summary>
    public static LevelStatement? TopStatement(CreateWallCommand command)
    {
        // The binding rule lives only in For, so the top statement and the plan cannot disagree on
        // whether a top exists.
        var plan = WallVerticalPlan.For(command);
        return plan.BindsTopLevel ? new(plan.TopLevel, plan.TopElevationMeters) : null;
    }

    /// <summary>A top constraint a person keeps as drawn — the forward pass owns nothing under it.</summary>
    public static bool PersonOwnsTheTop(LevelConstraintDecision topDecision) =>
        topDecision.Action == LevelConstraintAction.KeepHumanConstraint;

    /// <summary>The base's half of <see cref="PersonOwnsTheTop"/> — the same rule.</summary>
    public static bool PersonOwnsTheBase(LevelConstraintDecision baseDecision) =>
        baseDecision.Action is LevelConstraintAction.KeepHumanConstraint;

    /// <summary>
    /// A person moved the wall's top constraint and its Top Offset no longer reads the design's own
    /// number. Nothing here writes a corrected number; the finding names the difference so it can
    /// be found instead of overwritten.
    /// </summary>
    public static InapplicableIntent? KeptTopOffsetFinding(
        string sourceName,
        LevelConstraintDecision topDecision,
        double designTopOffsetMeters,
        double? liveTopOffsetMeters,
        string liveTopLevelName)
    {
        // The finding and the hold key on the same judgment, PersonOwnsTheTop, so they never
        // disagree about what a person did.

        if (!PersonOwnsTheTop(topDecision)
            || liveTopOffsetMeters is not { } offset
            || Math.Abs(offset - designTopOffsetMeters) <= TopOffsetToleranceMeters)
        {
            // No finding when the person does not own the top, when the live offset was not read,
            // or when it is within 1 mm. For example, a design of 0.5 against 0.5008 is within
            // tolerance; against 0.51 it is reported.
            return null;
        }

        string declared = Meters(designTopOffsetMeters);
        string humanEdit = Meters(offset);
        return new(
            sourceName,
            "top_offset",
            declared,
            humanEdit,
            $"the design sets this wall's Top Offset to {declared}, but a person moved its Top Constraint to " +
            $"'{liveTopLevelName}' with a Top Offset of {humanEdit} — a human edit the forward pass will not " +
            "overwrite. The person's top level and offset stand until the reverse channel incorporates them into the design.",
            "low");
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator. Up to three decimals: 1.23456 prints
    /// as "1.235 m" and 0.5 as "0.5 m".
    /// </summary>
    private static string Meters(double meters) =>
        meters.ToString("0.###", CultureInfo.InvariantCulture) + " m";

    /// <summary>
    /// The design states an unconnected height while the live wall's top is constrained to a level:
    /// the message for that contradiction, or null when there is none.
    /// </summary>
    public static string? UnconnectedTopContradiction(bool dslBindsTopLevel, bool liveIsTopConstrained) =>
        !dslBindsTopLevel && liveIsTopConstrained
            ? "the design states an unconnected height for this wall, but its top is constrained to a level in Revit " +
                "— a human edit the forward pass will not overwrite. It stands until the reverse channel incorporates " +
                "it into the design; while that channel is stopped the two stay different."
            : null;

    /// <summary>
    /// The design tops the wall at a level it cannot be bound to — the level does not exist above
    /// the base yet, or the wall's Top Constraint is read-only — so the wall stands Unconnected at
    /// its height.
    /// </summary>
    public static InapplicableIntent UnconnectedTopFinding(
        string sourceName, string topLevelName, double heightMeters, bool topConstraintReadOnly)
    {
        // Same format as Meters, but without the unit, because the message text supplies "m".
        string height = heightMeters.ToString("0.###", CultureInfo.InvariantCulture);
        string why = topConstraintReadOnly
            ? $"the design tops this wall at '{topLevelName}', but its Top Constraint is read-only in Revit " +
              $"(a stacked wall's members follow their stack), so it stands Unconnected at {height} m: its " +
              "top offset cannot be written and its top will not follow that level."
            : $"the design tops this wall at '{topLevelName}', but that level does not exist above the " +
              $"wall's base in Revit yet, so it stands Unconnected at {height} m: its top offset cannot be " +
              "written and its top does not follow that level. Once that level exists, Lanlafen AI binds the top " +
              "the next time it updates this wall.";
        // Reported against "top_level": the design's level on one side, "Unconnected" as what
        // Revit holds, at low severity.
        return new(sourceName, "top_level", topLevelName, "Unconnected", why, "low");
    }
}
