using System.Collections.Generic;
using System.Linq;
using System;

namespace RevitAddin.Core;

/// <summary>
/// An installed mechanical type choice: its name and the value it is compared
/// against — the Revit system classification for a system type, or the shape
/// (`MEPSectionType` name) for a curve type.
/// </summary>
public readonly record struct MepTypeCandidate(string Name, string Detail);

/// <summary>
/// Authoring-time Revit choices, so the executor never asks the model to decide.
/// Pure, so the tests cover every refusal without Revit.
/// </summary>
public static class MepRevitChoices
{
    /// <summary>
    /// Meters-fallback connector reuse tolerance: a millimetre. A tolerance, never
    /// rounding — coordinates stay authoritative at full double precision.
    /// </summary>
    public const double ReuseToleranceMeters = 0.001;

    /// <summary>
    /// The classification's one system type, or null when the installed-type pick
    /// does not settle on one to use.
    /// </summary>
    public static string? SystemType(
        IReadOnlyList<MepTypeCandidate> candidates, MepRunSystem system, MepCurveKind curve)
    {
        MepSystemTypePick pick = MepSystemTypePick.For(candidates, system, curve);
        // Any action other than Use yields null.
        return pick.Action == MepSystemTypeAction.Use ? pick.Name : null;
    }

    /// <summary>
    /// The unstated default's classification name for a curve's domain (D-0043):
    /// unstated system means OtherAir for air and OtherPipe for pipe. Null for a
    /// non-duct/pipe curve.
    /// </summary>
    public static string? UnstatedClassification(MepCurveKind curve) => curve switch
    {
        MepCurveKind.Duct => "OtherAir",
        MepCurveKind.Pipe => "OtherPipe",
        _ => null,
    };

    /// <summary>
    /// The curve type a run places: among the installed types of the run's section
    /// shape (empty for a non-duct), the one named by the command's non-empty
    /// TypeName, else the ordinally first; null when none matches the shape.
    /// </summary>
    public static string? CurveType(
        IReadOnlyList<MepTypeCandidate> candidates, CreateMepCurveCommand run)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(run);
        // Only ducts carry a shape, so for other curves only candidates with an empty Detail
        // match.
        string shape = run.Curve == MepCurveKind.Duct ? run.Shape.ToString() : "";
        MepTypeCandidate[] matching = candidates
            .Where(candidate => candidate.Detail == shape)
            .OrderBy(candidate => candidate.Name, StringComparer.Ordinal)
            .ToArray();
        // MepTypeCandidate is a struct, so a failed FirstOrDefault gives a default whose Name is
        // null. The ?? then falls back to the ordinally first match, and an empty match list
        // leaves null.
        return matching.FirstOrDefault(candidate => !run.TypeName.IsEmpty
                   && candidate.Name == run.TypeName.Value).Name
               ?? matching.FirstOrDefault().Name;
    }

    /// <summary>
    /// Index of the point nearest <paramref name="at"/>; -1 for an empty set —
    /// callers refuse on -1 rather than guess.
    /// </summary>
    public static int Nearest(IReadOnlyList<PointXYZ> points, PointXYZ at)
    {
        ArgumentNullException.ThrowIfNull(points);
        int best = -1;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < points.Count; i++)
        {
            double distance = Distance(points[i], at);
            // Strict less-than keeps the earliest index on ties.
            if (distance < bestDistance)
            {
                best = i;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// The seam reuse: <paramref name="open"/> when its projection lies strictly
    /// inside the run, it is within <see cref="ReuseToleranceMeters"/> of the run's
    /// line, and it is farther than the tolerance from the end opposite
    /// <paramref name="endIndex"/>. Null means place normally, including for a
    /// zero-length run or an end index other than 0 or 1.
    /// </summary>
    public static PointXYZ? ReusedEnd(
        PointXYZ start, PointXYZ end, int endIndex, PointXYZ open)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double dz = end.Z - start.Z;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (length == 0 || endIndex is not (0 or 1)) return null;
        // This is the projected distance along the run in meters, not a 0..1 ratio, which is why
        // it is compared with length. For example, with start (0,0,0), end (2,0,0) and open
        // (0.5,0.0005,0), it is 0.5, closest is (0.5,0,0), and open lies 0.0005 off the line, so
        // it is reused.
        double fraction =
            ((open.X - start.X) * dx + (open.Y - start.Y) * dy + (open.Z - start.Z) * dz)
            / length;
        PointXYZ closest = new(
            start.X + dx * fraction / length,
            start.Y + dy * fraction / length,
            start.Z + dz * fraction / length);
        // This is the end opposite endIndex: end when reusing at index 0, start at index 1.
        PointXYZ grid = endIndex == 0 ? end : start;
        // Strict bounds exclude points projecting onto or beyond either end of the run.
        return fraction > 0 &&
            fraction < length &&
            Distance(open, grid) > ReuseToleranceMeters &&
            Distance(closest, open) <= ReuseToleranceMeters
                ? open : null;
    }

    private static double Distance(PointXYZ a, PointXYZ b)
    {
        double x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z;
        return Math.Sqrt(x * x + y * y + z * z);
    }
}
