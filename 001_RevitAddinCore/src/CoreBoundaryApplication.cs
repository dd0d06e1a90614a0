namespace RevitAddin.Core;

/// <summary>
/// Answers the questions that gate a layered wall's <see cref="CoreBoundaryPlan"/>: may this
/// write change it at all, and does the core the model holds match what the write leaves?
/// </summary>
public static class CoreBoundaryApplication
{
    /// <summary>
    /// <see cref="CompoundStructurePlan.CoreBoundary"/> over the stated counts, with the Revit
    /// year's gate applied to a stated boundary over an empty or zero-width core. A year of null,
    /// an unknown host, declines nothing.
    /// </summary>
    /// <param name="layers">The wall's layer list, exterior first.</param>
    /// <param name="stated">The counts the sender declared, exterior first.</param>
    /// <param name="revitYear">The host's Revit version year from the server handshake, or null when unknown.</param>
    /// <returns>The disposition, with the plan to write when the boundary applies.</returns>
    public static CoreBoundaryDecision Decide(
        IReadOnlyList<MaterialLayerSpec> layers,
        StatedShellCounts stated,
        int? revitYear)
    {
        // CoreBoundary either returns a plan or reports a refusal through the out parameter, and
        // it may do neither. The three branches below cover each case.
        CoreBoundaryPlan? plan = CompoundStructurePlan.CoreBoundary(layers, stated, out CoreBoundaryRefusal? refusal);
        if (plan is { } boundary)
        {
            // The year gate applies only when the sender stated a boundary. A boundary the plan
            // derived on its own passes at any year, and a null year declines nothing.
            if (stated.StatesBoundary
                && revitYear is { } year
                && CoreBoundaryYearLimits.RefusesStatedBoundary(year, layers, boundary))
            {
                // The true flag records that the stated boundary was dropped. No plan is returned,
                // so AsBuilt falls back to the core-free plan for this wall.
                return new(
                    CoreBoundaryOutcome.DeclinedWithFinding,
                    null,
                    $"Revit {year} refuses this stated boundary (an empty or zero-width core is "
                    + $"accepted only from Revit {CoreBoundaryYearLimits.FirstYearAcceptingEmptyOrZeroWidthCore})",
                    true,
                    "open the model in Revit " + CoreBoundaryYearLimits.FirstYearAcceptingEmptyOrZeroWidthCore
                    + " or later, or remove the stated boundary from the design");
            }

            // Apply is the only outcome that carries a plan. Settles and AsBuilt both read the
            // plan from here.
            return new(CoreBoundaryOutcome.Apply, boundary, string.Empty, false, null);
        }

        // With no plan and no refusal there is nothing to report, so the finding text stays empty.
        if (refusal is not { } declined)
        {
            return new(CoreBoundaryOutcome.SkippedNoReason, null, string.Empty, false, null);
        }

        // CoreFreeBeneficial is a skip, not a finding, and Settles accepts it against the
        // core-free (0, 0) plan. Every other reason becomes a finding, and only
        // StatedCountsDoNotFit comes with a remedy.
        return declined.Reason == CoreBoundaryDecline.CoreFreeBeneficial
            ? new(CoreBoundaryOutcome.SkippedNoCore, null, declined.Detail, false, null)
            : new(
                CoreBoundaryOutcome.DeclinedWithFinding,
                null,
                declined.Detail,
                declined.DroppedStatedBoundary,
                declined.Reason == CoreBoundaryDecline.StatedCountsDoNotFit
                    ? "restate the boundary so its two counts fit the layer list"
                    : null);
    }

    /// <summary>
    /// Whether the live core is the one the decision leaves — the applied plan, or the core-free
    /// plan for a wall whose core was skipped. Any other outcome never settles.
    /// </summary>
    public static bool Settles(CoreBoundaryDecision decision, CoreBoundaryPlan live) =>
        decision.Outcome is CoreBoundaryOutcome.Apply or CoreBoundaryOutcome.SkippedNoCore
        && live == (decision.Plan ?? new CoreBoundaryPlan(0, 0));

    /// <summary>
    /// The boundary the file's counts describe once written: the plan <see cref="Decide"/>
    /// applies at <paramref name="revitYear"/>, or the core-free plan for every other outcome.
    /// </summary>
    public static CoreBoundaryPlan AsBuilt(
        IReadOnlyList<MaterialLayerSpec> layers, StatedShellCounts stated, int? revitYear)
        => Decide(layers, stated, revitYear).Plan ?? new CoreBoundaryPlan(0, 0);

    /// <summary>
    /// The boundary this command's own previous write left in the type it reuses — null unless
    /// the recorded layer list still equals this one, because a write understood against other
    /// layers says nothing here. The recorded counts pair is read through <see cref="AsBuilt"/>.
    /// </summary>
    public static CoreBoundaryPlan? LastWrittenBoundary(
        IReadOnlyList<MaterialLayerSpec> layers,
        IReadOnlyList<MaterialLayerSpec>? lastWrittenLayers,
        StatedShellCounts lastWrittenStated,
        int? revitYear) =>
        lastWrittenLayers is not null && lastWrittenLayers.SequenceEqual(layers)
            ? AsBuilt(lastWrittenLayers, lastWrittenStated, revitYear)
            : null;

    /// <summary>
    /// <see cref="LastWrittenBoundary(IReadOnlyList{MaterialLayerSpec}, IReadOnlyList{MaterialLayerSpec}?, StatedShellCounts, int?)"/>
    /// over the record the update context kept, gated to the same command kind.
    /// <paramref name="currentTypeOwnedBoundary"/> is passed on to the context's lookup.
    /// </summary>
    public static CoreBoundaryPlan? LastWrittenBoundary(
        ILayeredHostCommand target,
        UpdateContext context,
        int? revitYear,
        CoreBoundaryPlan? currentTypeOwnedBoundary = null)
    {
        // Only target is checked here. A null context fails on the call below.
        ArgumentNullException.ThrowIfNull(target);
        // The lookup compares exact runtime types, so a record left by a different command class
        // yields null even when it implements the same interface.
        return context.LastWrittenValue<ILayeredHostCommand, CoreBoundaryPlan?>(
            (ILayeredHostCommand written) => written.GetType() == target.GetType()
                ? LastWrittenBoundary(target.Layers, written.Layers, written.StatedCore, revitYear)
                : null,
            currentTypeOwnedBoundary, null);
    }

    /// <summary>
    /// How the live core relates to the wanted one: already satisfied, left by this command's
    /// own last write and so repairable, or held by someone else.
    /// </summary>
    public static CoreBoundaryReuse DecideReuse(
        CoreBoundaryPlan live, CoreBoundaryPlan wanted, CoreBoundaryPlan? lastWritten)
    {
        // Satisfied is tested first. A live core that equals both the wanted plan and the last
        // write counts as satisfied, not as repair.
        if (live == wanted)
        {
            return CoreBoundaryReuse.Satisfied;
        }

        // With no recorded last write, live never equals null, so any mismatch is HumanHeld.
        return live == lastWritten ? CoreBoundaryReuse.Repair : CoreBoundaryReuse.HumanHeld;
    }

    /// <summary>
    /// Whether a core-free mint may be reused: the live core already satisfies the wanted one,
    /// or it is held elsewhere while this command's own last write was the core-free plan.
    /// </summary>
    public static bool ReusesCoreFreeMint(CoreBoundaryPlan live, CoreBoundaryPlan wanted,
        CoreBoundaryPlan? lastWritten, CoreBoundaryPlan coreFree)
        => DecideReuse(live, wanted, lastWritten) switch
        {
            CoreBoundaryReuse.Satisfied => true,
            CoreBoundaryReuse.HumanHeld => lastWritten == coreFree,
            _ => false,
        };
}
