namespace RevitAddin.Core;

/// <summary>
/// What a native part's parameter value already is. Values are captured as plain
/// primitives so the whole plan is testable without a document.
/// </summary>
public readonly record struct PartParameterFacts(
    bool HasValue,
    ParameterSource Source,
    bool ReadOnly,
    bool FennoRaIntegration,
    bool GlobalParameterAssociation,
    bool NonEmptyCommentsOrMark);

/// <summary>
/// Decides, without writing to the model, whether a native part may be replaced and what
/// a replacement would lose, so the caller can refuse BEFORE it has mutated anything.
/// </summary>
public static class NativePreservationPlan
{
    /// <summary>The first reason the part may not be replaced, or <see cref="ReplacementRefusal.None"/>.</summary>
    public static ReplacementRefusal Refusal(ReplacementState state)
    {
        // Checks run in this order and only the first failing one is reported. Ownership comes
        // before any sign of a person's work.
        if (!state.Owned)
        {
            return ReplacementRefusal.NotOwned;
        }

        if (state.Pinned)
        {
            return ReplacementRefusal.Pinned;
        }

        if (state.Grouped)
        {
            return ReplacementRefusal.Grouped;
        }

        if (state.HasDependentData)
        {
            return ReplacementRefusal.DependentData;
        }

        if (state.HasViewOverrides)
        {
            return ReplacementRefusal.ViewOverrides;
        }

        if (state.HasUnrestorableParameters)
        {
            return ReplacementRefusal.UnrestorableParameters;
        }

        if (state.HasForeignStorage)
        {
            return ReplacementRefusal.ForeignStorage;
        }

        return ReplacementRefusal.None;
    }

    /// <summary>Whether a parameter value was set by a person rather than by the model.</summary>
    public static bool IsAPersonsValue(PartParameterFacts value) =>
        value.HasValue
        && ((value.Source == ParameterSource.SharedOrProject && !value.FennoRaIntegration)
            || (value.Source == ParameterSource.Family && !value.ReadOnly)
            || value.GlobalParameterAssociation
            || value.NonEmptyCommentsOrMark);

    /// <summary>Instance values that cannot be written back.</summary>
    public static bool IsUnrestorable(PartParameterFacts value) =>
        value.HasValue
        && value.ReadOnly
        && value.Source == ParameterSource.SharedOrProject
        && !value.FennoRaIntegration;

    /// <summary>Whether removing the part loses this value.</summary>
    public static bool RemovalLoses(PartParameterFacts value, bool replaced, bool carriedByReplacement) =>
        value.GlobalParameterAssociation
        || (replaced && IsUnrestorable(value) && !carriedByReplacement);

    /// <summary>Whether a curtain part belongs to the layout rather than to a person's edits.</summary>
    public static bool IsCurtainLayoutPart(CurtainPart part, bool pinned, bool carriesHumanData, bool hasLayoutPanelType) =>
        !carriesHumanData
        && (part == CurtainPart.Panel ? !pinned && hasLayoutPanelType : pinned);

    /// <summary>The single most frequent panel type, or null when there is none or the lead is tied.</summary>
    public static long? LayoutPanelType(IEnumerable<long> panelTypeIds)
    {
        ArgumentNullException.ThrowIfNull(panelTypeIds);

        // Two leaders are enough to tell a clear lead from a tie for first.
        var leaders = panelTypeIds
            .GroupBy(id => id)
            .Select(group => (Id: group.Key, Count: group.Count()))
            .OrderByDescending(entry => entry.Count)
            .Take(2)
            .ToArray();

        // An empty input gives null. For [5, 5, 7, 7] the lead is tied and the result is null; for
        // [5, 5, 7] it is 5.
        return leaders.Length switch
        {
            0 => null,
            1 => leaders[0].Id,
            _ => leaders[0].Count > leaders[1].Count ? leaders[0].Id : null,
        };
    }

    /// <summary>
    /// Whether a native sketch can be rewritten in place instead of deleted and recreated.
    /// </summary>
    public static bool SketchRewritesInPlace(
        IReadOnlyList<PointXYZ>? existing, bool editable, bool straight,
        IReadOnlyList<PointXYZ>? target) =>
        editable
        && straight
        && existing is not null
        && (target is null || SketchTargets(existing, target) is not null);

    /// <summary>
    /// Each existing line's rewrite, or null when the match to the target outline is ambiguous.
    /// </summary>
    /// <remarks>
    /// The target is tried in either orientation, from every starting vertex, scored by the
    /// summed squared plan distance between corresponding points; ties are refused.
    /// </remarks>
    public static IReadOnlyList<SketchCurveTarget>? SketchTargets(
        IReadOnlyList<PointXYZ> existing,
        IReadOnlyList<PointXYZ> target)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(target);

        // Fewer than three points cannot close an outline. Unequal counts have no one-to-one
        // match, and a non-finite coordinate would make every cost non-finite.
        if (existing.Count < 3
            || existing.Count != target.Count
            || existing.Concat(target).Any(
                point => !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z)))
        {
            return null;
        }

        // Starting at infinity makes the first candidate always become the best.
        var best = double.PositiveInfinity;
        var bestOffset = 0;
        var bestStep = 1;
        var tied = false;

        // Step 1 walks the target in its own order and -1 walks it reversed, so an outline drawn
        // the other way round can still match.
        foreach (var step in new[] { 1, -1 })
        {
            for (var offset = 0; offset < target.Count; offset++)
            {
                var cost = 0.0;
                for (var index = 0; index < existing.Count; index++)
                {
                    // C# % keeps the dividend's sign, so adding the count keeps the index
                    // non-negative when walking backwards. With offset 0, step -1 and index 1,
                    // this gives -1 + n, which is n - 1.
                    var candidate = target[(offset + (step * index) + target.Count) % target.Count];
                    var dx = candidate.X - existing[index].X;
                    var dy = candidate.Y - existing[index].Y;
                    // Only X and Y are scored, so the match is in plan. Z still travels with the
                    // chosen target points.
                    cost += (dx * dx) + (dy * dy);
                }

                // Costs within 1e-10 count as equal. A strictly better cost found later clears an
                // earlier tie, so only a tie for the final best refuses the match.
                if (cost < best - 1e-10)
                {
                    best = cost;
                    bestOffset = offset;
                    bestStep = step;
                    tied = false;
                }
                else if (Math.Abs(cost - best) <= 1e-10)
                {
                    tied = true;
                }
            }
        }

        // Symmetric outlines can score two alignments equally; guessing between them could move
        // lines to the wrong edges.
        if (tied)
        {
            return null;
        }

        var targets = new List<SketchCurveTarget>(existing.Count);
        for (var index = 0; index < existing.Count; index++)
        {
            var startIndex = (bestOffset + (bestStep * index) + target.Count) % target.Count;
            // The end index is the next start, so the last line ends where the first begins and
            // the outline closes. The added multiple of the count keeps the sum non-negative when
            // the step is -1.
            var endIndex = (bestOffset + (bestStep * (index + 1)) + (2 * target.Count)) % target.Count;
            targets.Add(new SketchCurveTarget(target[startIndex], target[endIndex]));
        }

        return targets;
    }

    /// <summary>
    /// Lists every refusal except NotOwned, which comes from ownership rather than from a person's
    /// edits.
    /// </summary>
    public static IReadOnlyList<ReplacementRefusal> PersonsWork { get; } =
    [
        ReplacementRefusal.Pinned,
        ReplacementRefusal.Grouped,
        ReplacementRefusal.DependentData,
        ReplacementRefusal.ViewOverrides,
        ReplacementRefusal.UnrestorableParameters,
        ReplacementRefusal.ForeignStorage,
    ];
}

/// <summary>The end points one replacement sketch line is moved to.</summary>
public readonly record struct SketchCurveTarget(PointXYZ Start, PointXYZ End);

/// <summary>What a dimension's reference into a native part amounts to.</summary>
public readonly record struct NativeReferenceFacts(
    bool Linked,
    bool TargetFound,
    bool TargetQualified,
    NativeReferenceTarget Target,
    bool GeometryPositioned,
    bool ReferencesAvailable,
    bool MeasurementFollows,
    bool CompareOnly);

/// <summary>A reading's hold and the reason a <see cref="NativeReferenceHold.Refused"/> carries.</summary>
public readonly record struct NativeReferenceVerdict(NativeReferenceHold Hold, string? Refusal = null);

/// <summary>
/// Reads what a reference into a native part amounts to, from a non-mutating read of the dimension.
/// </summary>
public static class NativeReferenceReading
{
    /// <summary>What the reading may promise, and why it may not promise anything.</summary>
    public static NativeReferenceVerdict Decide(NativeReferenceFacts facts)
    {
        if (facts.Linked)
        {
            return Refuse("A reference into a linked model has no qualified preservation profile.");
        }

        if (!facts.TargetFound)
        {
            return Refuse("An annotation reference has no surviving native target.");
        }

        // An unqualified target passes only in compare-only use with positioned geometry and no
        // following measurement. Such a reading then ends as a Geometry hold below.
        var compareOnly = facts.CompareOnly && facts.GeometryPositioned && !facts.MeasurementFollows;
        if (!facts.TargetQualified && !compareOnly)
        {
            return Refuse("An annotation reference target is not qualified.");
        }

        // A following measurement outranks positioned geometry and yields Identity.
        if (facts.MeasurementFollows)
        {
            return new NativeReferenceVerdict(NativeReferenceHold.Identity);
        }

        if (facts.GeometryPositioned || facts.ReferencesAvailable)
        {
            return new NativeReferenceVerdict(NativeReferenceHold.Geometry);
        }

        // Without geometry or references, only a placed grid, plane, wall or instance still holds
        // by its placement; a model surface does not.
        if (facts.Target != NativeReferenceTarget.ModelSurface)
        {
            return new NativeReferenceVerdict(NativeReferenceHold.TargetPlacement);
        }

        return Refuse(
            "The dimension's references are unavailable and this one resolves to neither positioned geometry"
            + " nor a placed grid, reference plane, wall or family instance.");
    }

    private static NativeReferenceVerdict Refuse(string reason) =>
        new(NativeReferenceHold.Refused, reason);
}
