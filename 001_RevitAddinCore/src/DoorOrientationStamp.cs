namespace RevitAddin.Core;

/// <summary>
/// The decision at a door's stamp point: the hand and the facing are read from the
/// instance, then COMPARED per channel against the stamp the brain proposed, and the
/// report that announces the outcome.
/// </summary>
public static class DoorOrientationStamp
{
    /// <summary>The door's live hand and facing, and whether any proposed channel disagreed with them.</summary>
    public readonly record struct Decision(bool Hand, bool Facing, bool Disagreed);

    /// <summary>
    /// Decides the door's hand and facing.
    /// </summary>
    /// <param name="liveHand">The door's current hand.</param>
    /// <param name="liveFacing">The door's current facing.</param>
    /// <param name="stampedHand">The hand the brain proposed, or <c>null</c> when it proposed none.</param>
    /// <param name="stampedFacing">The facing the brain proposed, or <c>null</c> when it proposed none.</param>
    public static Decision Decide(bool liveHand, bool liveFacing, bool? stampedHand, bool? stampedFacing) =>
        new(
            Hand: liveHand,
            Facing: liveFacing,
            Disagreed: (stampedHand.HasValue && stampedHand.Value != liveHand)
                       || (stampedFacing.HasValue && stampedFacing.Value != liveFacing));

    /// <summary>Per-leaf counts of the leaves stamped, rescued and skipped in a door step.</summary>
    public readonly record struct Tally(int Stamped, int Rescued, int Skipped = 0)
    {
        /// <summary>No stamps at all.</summary>
        public static Tally Empty => default;

        /// <summary>
        /// Whether the driver rescued a leaf among those it DID stamp this run.
        /// </summary>
        public bool RescuedAnyEdit => Rescued > 0;

        /// <summary>
        /// Folds ONE leaf's decision in.
        /// </summary>
        public Tally Add(Decision decision) =>
            new(Stamped + 1, Rescued + (decision.Disagreed ? 1 : 0), Skipped);

        /// <summary>
        /// Counts a leaf that was skipped this run.
        /// </summary>
        public Tally Skip() => new(Stamped, Rescued, Skipped + 1);

        /// <summary>
        /// The report for this tally: rescued when any leaf was rescued, and flagged as
        /// having unstamped leaves while any were skipped.
        /// </summary>
        public Report Announce() => new(
            RescuedAnyEdit ? Verdict.Rescued : Verdict.AllAgreed,
            Skipped > 0);
    }

    /// <summary>
    /// What a door's step REPORTS once its rescues are visible.
    /// </summary>
    public readonly record struct Report(Verdict Verdict, bool HasUnstampedDoors);

    /// <summary>
    /// What a door's step DID this run.
    /// </summary>
    public enum Verdict
    {
        /// <summary>Nothing the brain asserted disagreed with the instance.</summary>
        AllAgreed,

        /// <summary>
        /// At least one leaf carried an assertion that contradicted its recorded geometry.
        /// </summary>
        Rescued,
    }
}
