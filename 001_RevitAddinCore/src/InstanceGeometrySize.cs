using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Proof of a placed family instance's sized geometry: the built instance's own geometry must carry the asked size within a
/// small allowance. Proof-only: it mints no drawings. Roof-hosted instances are not measured.
/// </summary>
public static class InstanceGeometrySize
{
    /// <summary>One foot, in metres — the allowed departure between the asked and the measured size.</summary>
    public const double GeometryAllowanceMeters = 0.3048;

    /// <summary>The behavior reading's field.</summary>
    public const string Field = "family_type_geometry";

    /// <summary>
    /// Whether the instance's own geometry is measured against the asked size: roof-hosted instances are not.
    /// </summary>
    public static bool ShouldMeasure(bool isRoofHosted) => !isRoofHosted;

    /// <summary>
    /// The asked axes the geometry missed. An axis with no positive request or no measured reading is skipped.
    /// </summary>
    public static IReadOnlyList<GeometrySizeMiss> Misses(
        double requestedWidthMeters, double requestedHeightMeters,
        double? measuredWidthMeters, double? measuredHeightMeters)
    {
        var misses = new List<GeometrySizeMiss>();
        AddMiss(misses, "width", requestedWidthMeters, measuredWidthMeters);
        AddMiss(misses, "height", requestedHeightMeters, measuredHeightMeters);
        return misses;
    }

    private static void AddMiss(List<GeometrySizeMiss> misses, string field, double requested, double? measured)
    {
        // An axis is checked only when it was asked for with a positive size and a reading exists.
        // A zero or negative request, or a null reading, yields no miss.
        if (requested <= 0 || measured is not { } actual)
        {
            return;
        }

        // The bound is strict, so a departure of exactly one foot passes. Asked 0.9 m and measured
        // 1.25 m gives 0.35 m, which misses.
        if (Math.Abs(actual - requested) > GeometryAllowanceMeters)
        {
            misses.Add(new GeometrySizeMiss(field, requested, actual));
        }
    }

    /// <summary>
    /// The behavior reading's finding for the missed axes, or null when nothing missed. No mint carries it.
    /// </summary>
    public static InapplicableIntent? Finding(
        string element, string familyName, string kind, IReadOnlyList<GeometrySizeMiss> misses)
    {
        if (misses.Count == 0)
        {
            return null;
        }

        // Both lists walk the same misses in the same order, so the nth asked size pairs with the
        // nth placed one.
        string wanted = string.Join(", ", misses.Select(
            miss => SizeText(miss, miss.RequestedMeters)));
        string placed = string.Join(", ", misses.Select(
            miss => SizeText(miss, miss.MeasuredMeters)));
        string guidance = $"The placed '{familyName}' {kind} measures {placed} where " +
                          $"the design asks for {wanted}. The family may draw its geometry from a parameter of its own, have fixed " +
                          $"geometry that ignores built-in dimensions, or include extra parts (a hood, sidelight or transom). " +
                          $"Check the placed geometry and adjust the family or its size parameter in Revit if it is the {kind}'s size.";
        return new InapplicableIntent(element, Field, wanted, placed, guidance, "low");
    }

    private static string SizeText(GeometrySizeMiss miss, double meters) =>
        miss.Field == "width" ? DimensionText.Authored(meters, 0d) : DimensionText.Authored(0d, meters);

    /// <summary>
    /// The points' extent along a projection axis: the span of their projections onto it. Null when there are no points.
    /// </summary>
    public static double? Extent(IEnumerable<PointXYZ> points, PointXYZ axis)
    {
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (PointXYZ point in points)
        {
            // The axis is not normalised here, so a non-unit axis scales the extent by its length.
            double projection = point.X * axis.X + point.Y * axis.Y + point.Z * axis.Z;
            min = Math.Min(min, projection);
            max = Math.Max(max, projection);
        }

        // With no points the bounds keep their infinities and fail this test. One point gives 0,
        // and projections 1, 4 and 2 give 3.
        return max >= min ? max - min : null;
    }
}
