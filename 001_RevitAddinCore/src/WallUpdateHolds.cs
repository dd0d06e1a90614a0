namespace RevitAddin.Core;

/// <summary>
/// The human holds of the forward update: the fields a read shows a person owns, which the
/// update leaves as they stand.
/// </summary>
public static class WallUpdateHolds
{
    /// <summary>
    /// The fields held for a person, from the level decisions and the live-value judgments of one
    /// read. The two vertical endpoint constraints follow the same rule.
    /// </summary>
    public static HeldFields Of(
        LevelConstraintDecision baseDecision,
        LevelConstraintDecision topDecision,
        WallLiveValueWrite baseOffsetWrite,
        WallLiveValueWrite locationLineWrite,
        WallLocationWriteDecision? locationWrite,
        bool structuralUsageWithheld)
    {
        // Each check below adds its flag independently, so one read can hold several fields at
        // once.
        HeldFields holds = HeldFields.None;

        if (WallVerticalPlan.PersonOwnsTheBase(baseDecision))
        {
            holds |= HeldFields.BaseLevel;
        }

        // A top constraint a person keeps holds the whole top: its level, the height and the offset.
        if (WallVerticalPlan.PersonOwnsTheTop(topDecision))
        {
            holds |= HeldFields.TopLevel | HeldFields.Height | HeldFields.TopOffset;
        }

        if (baseOffsetWrite == WallLiveValueWrite.HumanHeld)
        {
            holds |= HeldFields.BaseOffset;
        }

        if (locationLineWrite == WallLiveValueWrite.HumanHeld)
        {
            holds |= HeldFields.LocationLine;
        }

        // A null decision holds nothing. Only these three withheld outcomes hold the location
        // curve.
        if (locationWrite
            is WallLocationWriteDecision.HostOwnsIt
            or WallLocationWriteDecision.NotComparable
            or WallLocationWriteDecision.HostOwnsProfile)
        {
            holds |= HeldFields.LocationCurve;
        }

        // The caller has already judged structural usage; this only records the hold.
        if (structuralUsageWithheld)
        {
            holds |= HeldFields.StructuralUsage;
        }

        return holds;
    }
}
