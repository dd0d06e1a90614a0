using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The outcome of planning a wall's IFC-export stamp: the parameter writes to make, or why none are made
/// and, where a parameter is to blame, its name.
/// </summary>
public sealed record WallStampDecision(IReadOnlyList<StampWrite> Writes, WallStampSkip Skip, string? ParameterName = null)
{
    /// <summary>
    /// A skipped decision always carries an empty write list, so callers can apply Writes without
    /// checking Skip first.
    /// </summary>
    public static WallStampDecision Skipped(WallStampSkip skip, string? parameterName = null) =>
        new(Array.Empty<StampWrite>(), skip, parameterName);

    /// <summary>
    /// Record equality would compare the Writes list by reference, so two decisions with the same
    /// writes would differ; this compares the writes in order instead.
    /// </summary>
    public bool Equals(WallStampDecision? other) =>
        other is not null
        && Skip == other.Skip
        && ParameterName == other.ParameterName
        && Writes.SequenceEqual(other.Writes);

    /// <summary>
    /// Hashing only the write count keeps equal decisions hashing alike, because equal write
    /// sequences always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Skip, ParameterName, Writes.Count);
}

/// <summary>
/// The rule that decides whether FennoRa's IFC-export profile stamp is written onto a wall, so every
/// function can be exercised with no Revit document.
/// </summary>
public static class WallIfcStampPlan
{
    public const string ProfileParameter = "FennoRa_WallElevationProfile";

    public const string ProfileStatusParameter = "FennoRa_WallElevationProfileStatus";

    public const string RunLengthParameter = "FennoRa_WallRunLength";

    /// <summary>
    /// The decision for one wall. Stacked-wall members are skipped, as are walls missing a stamp
    /// parameter or holding one that cannot be written, and walls in a model group that would need a
    /// write.
    /// </summary>
    public static WallStampDecision Decide(WallStampFacts facts)
    {
        System.ArgumentNullException.ThrowIfNull(facts);

        // Stacked-wall members are checked first, so their stamp parameters are never inspected.
        if (facts.IsStackedWallMember)
        {
            return WallStampDecision.Skipped(WallStampSkip.StackedWallMember);
        }

        // Parameters are checked in this order, and the first one that is missing or not writable
        // is the one named in the skip.
        foreach (var (name, reading) in new[]
        {
            (ProfileParameter, facts.Profile),
            (ProfileStatusParameter, facts.ProfileStatus),
            (RunLengthParameter, facts.RunLength),
        })
        {
            if (reading is null)
            {
                return WallStampDecision.Skipped(WallStampSkip.ParameterMissing, name);
            }

            if (!reading.IsWritable)
            {
                return WallStampDecision.Skipped(WallStampSkip.ParameterNotWritable, name);
            }
        }

        // The model-group skip applies only when something would be written; a grouped wall whose
        // stamp already matches returns None with no writes.
        var writes = ChangedValues(facts);
        if (writes.Count > 0 && facts.IsInModelGroup)
        {
            return WallStampDecision.Skipped(WallStampSkip.InModelGroup);
        }

        return new WallStampDecision(writes, WallStampSkip.None);
    }

    /// <summary>
    /// The values that actually differ. An unchanged stamp is not rewritten.
    /// </summary>
    private static List<StampWrite> ChangedValues(WallStampFacts facts)
    {
        // A null fidelity issue or profile is compared and written as empty text.
        var fidelityIssue = facts.Projection.FidelityIssue ?? string.Empty;
        var encodedProfile = facts.Projection.EncodedProfile ?? string.Empty;
        // With no encoded profile the run length is stamped as 0.
        var runLengthFeet = encodedProfile.Length > 0 ? facts.RunLengthMeters : 0.0;
        var writes = new List<StampWrite>();

        // Null parameter text counts as empty, so null against an empty profile is not a change.
        if ((facts.Profile.Text ?? string.Empty) != encodedProfile)
        {
            writes.Add(new StampWrite(ProfileParameter, encodedProfile, 0.0));
        }

        if ((facts.ProfileStatus.Text ?? string.Empty) != fidelityIssue)
        {
            writes.Add(new StampWrite(ProfileStatusParameter, fidelityIssue, 0.0));
        }

        // An unset number counts as 0. The comparison is exact, so any difference at all is
        // rewritten.
        if ((facts.RunLength.Number ?? 0.0) != runLengthFeet)
        {
            writes.Add(new StampWrite(RunLengthParameter, null, runLengthFeet));
        }

        return writes;
    }
}
