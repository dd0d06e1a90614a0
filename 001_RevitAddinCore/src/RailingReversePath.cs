using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Readback algebra for railing path metadata. Tilted arcs are the build
/// representation, not a command path that should be compared back as
/// ordinary flat points.
/// </summary>
public static class RailingReversePath
{
  /// <summary>
  /// The single authored path Z for a plain command. Absent means the command
  /// climbs, includes tilted arc metadata, or otherwise has no one-number
  /// path-Z invariant. That last case is not a miss.
  /// </summary>
  public static double? AuthoredFlatPathZ(CreateRailingCommand written)
  {
    // A climb over 0.01 m, or any tilted arc, means the path has no single Z.
    if (written is not { PathMeters.Count: > 0 } ||
        ForwardTranslator.RailingClimbMeters(written.PathMeters) > 0.01 ||
        RailingPath.HasTiltedArcs(written.PathSegmentsMeters))
      return null;
    return written.PathMeters[0].Z;
  }

  /// <summary>
  /// Combines measured forward arcs back into at most one signed sweep. A
  /// different-center, opposite-turning, or multi-turn synthesis is not proof of a
  /// command shape; leave the measured segments unjudged rather than inventing one.
  /// </summary>
  public static ReverseArcAxis? CombineArcs(IReadOnlyList<ReverseArcAxis> arcs)
  {
    if (arcs.Count == 0) return null;
    var first = arcs[0];
    // Every arc must share the first arc's circle and turning sign. A zero sweep has sign 0, so it
    // cannot combine with nonzero sweeps.
    if (arcs.Any(arc =>
        !SameCircle(first, arc) ||
        Math.Sign(arc.SweepAngleRadians) != Math.Sign(first.SweepAngleRadians)))
      return null;
    var sweep = arcs.Sum(arc => arc.SweepAngleRadians);
    // A sum past one full turn is rejected: three half turns make 3π and give null. Exactly 2π is
    // kept.
    return Math.Abs(sweep) <= 2 * Math.PI ? first with { SweepAngleRadians = sweep } : null;
  }

  /// <summary>
  /// Radius and centre must agree within 1e-6 m, and normals within 1e-9.
  /// </summary>
  private static bool SameCircle(ReverseArcAxis a, ReverseArcAxis b) =>
    Math.Abs(a.RadiusMeters - b.RadiusMeters) < 1e-6 &&
    Close(a.CenterMeters, b.CenterMeters, 1e-6) &&
    Close(a.Normal, b.Normal, 1e-9);

  private static bool Close(PointXYZ a, PointXYZ b, double tolerance) =>
    Math.Abs(a.X - b.X) < tolerance &&
    Math.Abs(a.Y - b.Y) < tolerance &&
    Math.Abs(a.Z - b.Z) < tolerance;
}
