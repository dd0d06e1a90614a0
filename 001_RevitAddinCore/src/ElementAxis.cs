namespace RevitAddin.Core;

/// <summary>
/// Placement axis in host feet: start and end points with an optional curvature
/// (straight when absent, a native arc or a host ellipse otherwise).
/// </summary>
public readonly record struct ElementAxis
{
    /// <summary>
    /// A sweep is recognized complete when the end sits within this fraction of
    /// the start-to-arc-point distance from the start.
    /// </summary>
    const double ClosedSweepChordFraction = 1e-6;

    /// <summary>
    /// Relative tolerance for parallel unit directions: one part per billion.
    /// </summary>
    const double DirectionParallelTolerance = 1e-9;

    public ElementAxis(
        PointXYZ StartFeet,
        PointXYZ EndFeet,
        AxisCurvature? Curvature)
    {
        this.StartFeet = StartFeet;
        this.EndFeet = EndFeet;
        this.Curvature = Curvature;
    }

    public PointXYZ StartFeet { get; init; }
    public PointXYZ EndFeet { get; init; }
    public AxisCurvature? Curvature { get; init; }

    /// <summary>
    /// Minimum distance, in feet, between the arc point and either end, and
    /// minimum off-chord distance of the arc point, below which a requested arc
    /// is built as a straight axis.
    /// </summary>
    public const double ShortCurveToleranceFeet = 0.0025602645572916664;

    /// <summary>Straight, arc or conic, by curvature alone.</summary>
    public AxisKind Kind => Curvature switch
    {
        null => AxisKind.Straight,
        ArcThroughPoint => AxisKind.Arc,
        _ => AxisKind.Elliptical,
    };

    /// <summary>The native arc's third control point, in host feet; <c>null</c> for a non-arc axis.</summary>
    public PointXYZ? PointOnArcFeet =>
        Curvature is ArcThroughPoint arc ? arc.PointOnArcFeet : null;

    /// <summary>The host ellipse, in host feet; <c>null</c> for non-conic axes.</summary>
    public HostEllipse? EllipseFeet => Curvature as HostEllipse;

    /// <summary>Build a circular axis from existing host-local feet.</summary>
    public static ElementAxis ThroughPoint(PointXYZ startFeet, PointXYZ endFeet,
        PointXYZ pointOnArcFeet) =>
        new(startFeet, endFeet, new ArcThroughPoint(pointOnArcFeet));

    /// <summary>
    /// Converts level-relative metres to host feet. Returns null when the ends
    /// coincide; an arc point too close to either end or to the chord yields a
    /// straight axis.
    /// </summary>
    public static ElementAxis? Build(PointXYZ startMeters, PointXYZ endMeters, PointXYZ? pointOnArcMeters,
        double levelElevationMeters)
    {
        PointXYZ start = ToWorldFeet(startMeters, levelElevationMeters);
        PointXYZ end = ToWorldFeet(endMeters, levelElevationMeters);
        // End coincidence uses the one-part-per-billion figure as a length, far tighter than
        // ShortCurveToleranceFeet. Very short but distinct straight axes therefore still build.
        if (RevitLengthUnits.CoincidentFeet(start.X, start.Y, start.Z,
            end.X, end.Y, end.Z, DirectionParallelTolerance))
            return null;

        if (pointOnArcMeters is not { } through)
            return new ElementAxis(start, end, null);

        PointXYZ onArc = ToWorldFeet(through, levelElevationMeters);
        // Any one test drops the arc point, so Kind reports Straight although an arc was
        // requested. RequestedKind still reports Arc when it gets only the request arguments.
        bool degenerate =
            RevitLengthUnits.CoincidentFeet(onArc.X, onArc.Y, onArc.Z, start.X, start.Y, start.Z, ShortCurveToleranceFeet)
            || RevitLengthUnits.CoincidentFeet(onArc.X, onArc.Y, onArc.Z, end.X, end.Y, end.Z, ShortCurveToleranceFeet)
            || OffChordDistance(start, end, onArc) < ShortCurveToleranceFeet;
        return new ElementAxis(start, end, degenerate ? null : new ArcThroughPoint(onArc));
    }

    /// <summary>
    /// Converts an ellipse axis to host feet. Returns null when no host frame
    /// can be built or the ends coincide.
    /// </summary>
    public static ElementAxis? BuildElliptical(EllipseAxis ellipseMeters,
        double levelElevationMeters)
    {
        HostEllipse? host = ellipseMeters.ToHostFrame(levelElevationMeters);
        if (host is null)
            return null;

        // The ends come from the metre axis's own end points, not from the host parameters, and
        // are not checked against the ellipse.
        PointXYZ start = ToWorldFeet(ellipseMeters.StartPoint, levelElevationMeters);
        PointXYZ end = ToWorldFeet(ellipseMeters.EndPoint, levelElevationMeters);
        if (RevitLengthUnits.CoincidentFeet(start.X, start.Y, start.Z,
            end.X, end.Y, end.Z, DirectionParallelTolerance))
            return null;
        return new ElementAxis(start, end, host);
    }

    /// <summary>
    /// Whether a live <see cref="ElementAxis" /> has the same kind, ends and
    /// curvature as this axis. Each coordinate is compared to
    /// <paramref name="toleranceFeet" />, not by reference equality.
    /// </summary>
    public bool Matches(ElementAxis? live, double toleranceFeet)
    {
        // Equal Kind guarantees the live axis carries the same curvature type, so the
        // null-forgiving reads below hold.
        if (live is not { } axis || axis.Kind != Kind)
            return false;
        if (!Coincident(axis.StartFeet, StartFeet, toleranceFeet)
            || !Coincident(axis.EndFeet, EndFeet, toleranceFeet))
            return false;
        return Curvature switch
        {
            null => true,
            ArcThroughPoint arc => Coincident(axis.PointOnArcFeet!.Value, arc.PointOnArcFeet, toleranceFeet),
            _ => SameEllipse(axis.EllipseFeet!, (HostEllipse)Curvature, toleranceFeet),
        };
    }

    /// <summary>
    /// Same bounded host-frame ellipse under an explicit equality policy:
    /// centre at tolerance, equal semi-axes at tolerance, plane normal and
    /// major direction parallel unless the shape is circular.
    /// </summary>
    public static bool SameEllipse(HostEllipse live, HostEllipse reference, double toleranceFeet)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(reference);
        // Semi-axes are compared by length rather than by X/Y slot. A shape with radii and
        // directions swapped still matches.
        bool sameShape = Coincident(live.CenterFeet, reference.CenterFeet, toleranceFeet)
            && !(Math.Abs(live.SemiMajorFeet - reference.SemiMajorFeet) > toleranceFeet)
            && !(Math.Abs(live.SemiMinorFeet - reference.SemiMinorFeet) > toleranceFeet)
            && IsParallel(live.PlaneNormal, reference.PlaneNormal);
        if (!sameShape)
            return false;
        // A circular host (semi-axes equal within tolerance) has no meaningful
        // major direction, so the major test applies only when neither the
        // reference nor the live shape is circular.
        bool circular = Math.Abs(reference.SemiMajorFeet - reference.SemiMinorFeet) <= toleranceFeet
            || Math.Abs(live.SemiMajorFeet - live.SemiMinorFeet) <= toleranceFeet;
        return circular || IsParallel(live.MajorDirection, reference.MajorDirection);
    }

    /// <summary>
    /// Whether two non-zero directions are parallel — same or opposite sense —
    /// within <see cref="DirectionParallelTolerance" />.
    /// </summary>
    static bool IsParallel(PointXYZ a, PointXYZ b)
    {
        PointXYZ u = Vec.Normalize(a), v = Vec.Normalize(b);
        // The absolute dot product accepts opposite senses, so a flipped plane normal or major
        // direction still counts as parallel.
        return Math.Abs(Math.Abs(Vec.Dot(u, v)) - 1.0) <= DirectionParallelTolerance;
    }

    static bool Coincident(PointXYZ a, PointXYZ b, double toleranceFeet) =>
        RevitLengthUnits.CoincidentFeet(a.X, a.Y, a.Z, b.X, b.Y, b.Z, toleranceFeet);

    /// <summary>
    /// Three-point circle through this axis's endpoints and its native control
    /// point. False for an axis without an arc point or with collinear points.
    /// </summary>
    public bool TryGetCircle(out PointXYZ center, out double radius)
    {
        center = default;
        radius = 0;
        // Straight and elliptical axes have no arc point and return false with a zero centre and
        // radius.
        if (PointOnArcFeet is not { } on)
            return false;

        // Example: start (0,0,0), end (2,0,0), arc point (1,1,0) give a=(1,1,0), b=(2,0,0),
        // c=(0,0,-2), |c|²=4. That yields centre (1,0,0) and radius 1.
        double ax = on.X - StartFeet.X, ay = on.Y - StartFeet.Y, az = on.Z - StartFeet.Z;
        double bx = EndFeet.X - StartFeet.X, by = EndFeet.Y - StartFeet.Y, bz = EndFeet.Z - StartFeet.Z;
        (double cx, double cy, double cz) = Cross(ax, ay, az, bx, by, bz);
        double crossSquared = cx * cx + cy * cy + cz * cz;
        // Zero means the three points are collinear or two coincide. A non-finite value means the
        // products overflowed.
        if (!double.IsFinite(crossSquared) || crossSquared <= 0)
            return false;

        double a2 = ax * ax + ay * ay + az * az;
        double b2 = bx * bx + by * by + bz * bz;
        (double vx, double vy, double vz) = Cross(cx, cy, cz, ax, ay, az);
        (double wx, double wy, double wz) = Cross(bx, by, bz, cx, cy, cz);
        // This is the circumcentre offset ((c×a)|b|² + (b×c)|a|²) / (2|c|²), measured from the
        // start point.
        double scale = 1.0 / (2.0 * crossSquared);
        double ux = (vx * b2 + wx * a2) * scale;
        double uy = (vy * b2 + wy * a2) * scale;
        double uz = (vz * b2 + wz * a2) * scale;
        // A tiny but non-zero cross product can make the scale overflow, hence a second finite
        // check on the result.
        if (!double.IsFinite(ux) || !double.IsFinite(uy) || !double.IsFinite(uz))
            return false;

        center = new PointXYZ(StartFeet.X + ux, StartFeet.Y + uy, StartFeet.Z + uz);
        // The offset runs from the start point, which lies on the circle, so its length is the
        // radius.
        radius = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        return true;
    }

    static (double X, double Y, double Z) Cross(double ax, double ay, double az,
        double bx, double by, double bz) =>
        (ay * bz - az * by, az * bx - ax * bz, ax * by - ay * bx);

    /// <summary>
    /// Perpendicular distance from <paramref name="point" /> to the infinite
    /// line through <paramref name="a" /> and <paramref name="b" />, in feet.
    /// Zero when <paramref name="a" /> and <paramref name="b" /> coincide.
    /// </summary>
    public static double OffChordDistance(PointXYZ a, PointXYZ b, PointXYZ point)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
        double chord = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Build never reaches this branch, because it rejects coincident ends before measuring the
        // chord.
        if (chord <= 0)
            return 0;

        double px = point.X - a.X, py = point.Y - a.Y, pz = point.Z - a.Z;
        // |p × d| / |d|. Example: a=(0,0,0), b=(4,0,0), point=(1,3,0) give cross (0,0,-12), so
        // 12/4 = 3.
        double cx = py * dz - pz * dy, cy = pz * dx - px * dz, cz = px * dy - py * dx;
        return Math.Sqrt(cx * cx + cy * cy + cz * cz) / chord;
    }

    /// <summary>
    /// Kind of a requested placement axis, with absence meaning a straight axis.
    /// </summary>
    public static AxisKind RequestedKind(
        ElementAxis? axis,
        PointXYZ? pointOnArcMeters,
        EllipseAxis? ellipseMeters = null)
    {
        // An already built axis wins over the request arguments. An ellipse request outranks an
        // arc point when both are given.
        if (axis is not null)
            return axis.Value.Kind;
        if (ellipseMeters is not null)
            return AxisKind.Elliptical;
        return pointOnArcMeters is null ? AxisKind.Straight : AxisKind.Arc;
    }

    /// <summary>
    /// Straight-line distance in the units of its inputs. IsClosedSweep relies on it being
    /// non-negative, so a zero start-to-arc-point distance only accepts an end exactly at the
    /// start.
    /// </summary>
    public static double Distance(PointXYZ a, PointXYZ b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Whether three axis control points collapsed into a complete sweep: the
    /// end returns to the start within <see cref="ClosedSweepChordFraction" />
    /// of the start-to-arc-point distance.
    /// </summary>
    public static bool IsClosedSweep(PointXYZ start, PointXYZ end, PointXYZ pointOnArc) =>
        Distance(start, end) <= Distance(start, pointOnArc) * ClosedSweepChordFraction;

    /// <summary>
    /// Level-relative metres to host feet; Z is first translated to world by
    /// the level elevation.
    /// </summary>
    static PointXYZ ToWorldFeet(PointXYZ meters, double levelElevationMeters) => new(
        RevitLengthUnits.ToFeet(meters.X),
        RevitLengthUnits.ToFeet(meters.Y),
        RevitLengthUnits.ToFeet(
            LevelZ.ToWorld(new LevelRelativeZ(meters.Z), levelElevationMeters).Meters));

    public void Deconstruct(out PointXYZ StartFeet, out PointXYZ EndFeet, out AxisCurvature? Curvature)
    {
        StartFeet = this.StartFeet;
        EndFeet = this.EndFeet;
        Curvature = this.Curvature;
    }
}
