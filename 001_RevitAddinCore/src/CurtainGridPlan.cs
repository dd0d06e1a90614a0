using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// One planned interior grid line (DSL decision log, DL-0025, carrying DL-0013): the
/// point on the wall the line is placed through.
/// </summary>
/// <param name="DividesLength">
/// True for a line that divides the wall's length (a U line), false for one that
/// divides its height (a V line).
/// </param>
/// <param name="AlongMeters">
/// Meters along the wall from its start.
/// </param>
/// <param name="UpMeters">
/// Meters up the wall from its base.
/// </param>
public readonly record struct CurtainGridAnchor(
    bool DividesLength,
    double AlongMeters,
    double UpMeters);

/// <summary>
/// The measured grid as the create brings it to its wall: the line intention the
/// compiler draws (DSL decision log, DL-0025) as anchors to place, or the refusal text
/// when the overrides do not place it &#x2014; a wall without grid overrides yields
/// neither (the seam-slot result pattern).
/// </summary>
public sealed record CurtainGridPlanResult(
    System.Collections.Generic.IReadOnlyList<CurtainGridAnchor> Anchors,
    string? Rejection);

/// <summary>
/// The curtain grid's intention (DSL decision log, DL-0025), resolved against the wall
/// it asks of: the anchors its lines are placed at, and the name of the type a rule with
/// a measured grid lays.
/// </summary>
public static class CurtainGridPlan
{
    /// <summary>
    /// The suffix composing a curtain rule's measured-grid type's name, so the two
    /// types a rule lays are report-distinguishable. Invariant by DECISION-0004: the
    /// types the toolkit creates use stable explicit names, so the same rule always
    /// lays the same types and re-application finds them by name.
    /// </summary>
    public const string MeasuredGridTypeSuffix = " Measured Grid";

    /// <summary>
    /// A curtain rule's measured-grid type's name: the wall type's name with
    /// <see cref="MeasuredGridTypeSuffix"/>, Revit-named-safe, when the rule writes a
    /// measured grid, and the wall type's name itself otherwise (DSL decision log,
    /// DL-0025, DL-0036).
    /// </summary>
    public static string TypeNameFor(string ruleTypeName, bool hasMeasuredGrid)
        => hasMeasuredGrid
            ? RevitNameSanitizer.Sanitize(ruleTypeName + MeasuredGridTypeSuffix)
            : ruleTypeName;

    /// <summary>
    /// Plans one create's grid: an empty plan when the wall has no grid overrides, one
    /// anchor per position otherwise, U lines before V lines, each kind in the written
    /// ascending order, never re-sorted.
    /// </summary>
    public static CurtainGridPlanResult Plan(CreateCurtainWallCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var overrides = command.GridOverrides;
        if (overrides is null)
        {
            // Without overrides there are no anchors and no rejection, which tells callers the
            // wall carries no measured grid.
            return new([], null);
        }

        // The length is the plan distance between the endpoints, e.g. a run of 3 by 4 m gives 5 m.
        var length = Hypotenuse(
            command.EndXMeters - command.StartXMeters,
            command.EndYMeters - command.StartYMeters);
        var height = VExtentMeters(command);
        // U positions are checked first, and V positions only when U passes, so just the first
        // fault is reported.
        var rejection = Rejection(overrides.UPositionsMeters, length, "u_positions", "the wall length")
            ?? Rejection(overrides.VPositionsMeters, height, "v_positions", "the wall height");
        if (rejection is not null)
        {
            // A rejection places no lines at all, not even the valid ones.
            return new([], rejection);
        }

        var anchors = new List<CurtainGridAnchor>(overrides.UPositionsMeters.Count + overrides.VPositionsMeters.Count);
        foreach (var along in overrides.UPositionsMeters)
        {
            // A U line passes through mid-height and a V line through mid-length; with length 5
            // and height 3, a U position of 1.2 anchors at (1.2, 1.5).
            anchors.Add(new(DividesLength: true, along, height / 2));
        }

        foreach (var up in overrides.VPositionsMeters)
        {
            anchors.Add(new(DividesLength: false, length / 2, up));
        }

        return new(anchors, null);
    }

    /// <summary>
    /// A wall's grid frame is ONE extent: the elevation profile's highest point, else the
    /// wall height from its level.
    /// </summary>
    public static double VExtentMeters(CreateCurtainWallCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var profile = command.ElevationProfile;
        if (profile is null || profile.Count == 0)
        {
            return command.HeightMeters;
        }

        // Seeding with the first point's height keeps the maximum right even when every point is
        // negative.
        var maximum = profile[0].Y;
        foreach (var point in profile)
        {
            maximum = Math.Max(maximum, point.Y);
        }

        return maximum;
    }

    private static string? Rejection(
        EquatableArray<double> positions, double extentMeters, string field, string extentNoun)
    {
        // A degenerate extent admits no interior position, so any position is refused.
        if (!double.IsFinite(extentMeters) || extentMeters <= 0)
        {
            // An empty list is still accepted on a zero, negative or non-finite extent.
            return positions.Count == 0
                ? null
                : $"{field}: {extentNoun} is {Number(extentMeters)} m, so no interior grid line fits inside it.";
        }

        // Starting at zero forces the first position above zero, and the strict check refuses
        // duplicates, so with extent 3 the list [1, 1, 2] fails at the second 1.
        var previous = 0d;
        foreach (var position in positions)
        {
            if (!double.IsFinite(position) || position <= previous || position >= extentMeters)
            {
                return $"{field}: {Number(position)} m is not a well-formed interior grid line — "
                       + $"positions must be finite, ascending, and strictly inside "
                       + $"(0, {Number(extentMeters)}) m (previous line at {Number(previous)} m).";
            }

            previous = position;
        }

        return null;
    }

    /// <summary>
    /// Whether a line runs vertically, rise beating run; the strict inequality sends a
    /// 45&#xb0; diagonal, a level line, and a degenerate one alike to the horizontal arm.
    /// </summary>
    public static bool RunsVertically(PointXYZ start, PointXYZ end)
        => Math.Abs(end.Z - start.Z) > Hypotenuse(end.X - start.X, end.Y - start.Y);

    private static double Hypotenuse(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

    /// <summary>
    /// This shows at most four decimals in invariant culture, e.g. 1.23456 prints as 1.2346 and 2.0
    /// as 2.
    /// </summary>
    private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
