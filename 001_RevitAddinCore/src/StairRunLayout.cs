namespace RevitAddin.Core;

/// <summary>The Revit-space shape of one straight stair run, in feet. The run's line starts at
/// <c>OriginFeet</c> and ends at <c>EndFeet</c>, at the run's top elevation; it lies half the
/// stair width from the flight's base, against sideward = (-DirectionY, DirectionX).</summary>
public readonly record struct StraightRunLayout(PointXYZ OriginFeet, PointXYZ EndFeet, double WidthFeet)
{
    /// <summary>Shorter runs than this (≈1 mm) are too degenerate to describe a direction.</summary>
    private const double MinRunFeet = 0.0032808398950131233;

    /// <summary>
    /// This is plan (XY) length only; StraightRun gives both ends the same Z.
    /// </summary>
    public double RunLengthFeet
    {
        get
        {
            double dx = EndFeet.X - OriginFeet.X, dy = EndFeet.Y - OriginFeet.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>
    /// This guard keeps FlightOf from dividing by a near-zero run length.
    /// </summary>
    public bool HasPlanRun => RunLengthFeet >= MinRunFeet;
}

/// <summary>
/// <see cref="StraightRunLayout"/>'s constructors: the design→Revit vertical shift of stair
/// flights, the forward derivation of the layout from a stair's design-space run, and the
/// reverse — the layout re-projected onto the host level as a <see cref="StairFlightData"/>.
/// </summary>
public static class StairRunLayout
{
    /// <summary>
    /// The flights moved onto the Revit host level's base elevation: each flight's
    /// <see cref="StairFlightData.BaseLevelElevationMeters"/> is raised by the difference between
    /// <paramref name="revitBaseMeters"/> and <paramref name="designBaseMeters"/>.
    /// When there is no difference the input list itself is returned.
    /// </summary>
    public static IReadOnlyList<StairFlightData> OnRevitBase(
        IReadOnlyList<StairFlightData> flights, double designBaseMeters, double revitBaseMeters)
    {
        ArgumentNullException.ThrowIfNull(flights);
        // For example, a design base of 0 m and a host base of 3.2 m raise every flight's base
        // elevation by 3.2 m.
        double shift = revitBaseMeters - designBaseMeters;
        // An exact zero returns the caller's own list instance. Any other shift builds new records
        // and leaves the input flights unchanged.
        return shift == 0
            ? flights
            : flights.Select(flight => flight with { BaseLevelElevationMeters = flight.BaseLevelElevationMeters + shift }).ToArray();
    }

    /// <summary>
    /// One straight run's Revit-space layout from its design geometry. <paramref name="directionX"/>/<paramref name="directionY"/>
    /// normalize; <paramref name="originXMeters"/>/<paramref name="originYMeters"/>/<paramref name="originZMeters"/> are the
    /// run's base on the stair's base level; <paramref name="treadDepthMeters"/> with
    /// <paramref name="riserCount"/> yields the run length (an n-riser flight walks n−1 treads).
    /// A zero effective direction degenerates to a 0-length layout at the origin, not an error.
    /// </summary>
    public static StraightRunLayout StraightRun(
        double directionX, double directionY,
        double originXMeters, double originYMeters, double widthMeters,
        double baseLevelElevationMeters, double originZMeters,
        double treadDepthMeters, int riserCount)
    {
        // The run line sits at the run's top elevation: level elevation plus the flight's z,
        // converted to feet.
        double zTop = RevitLengthUnits.ToFeet(baseLevelElevationMeters + originZMeters);
        double dirLen = Math.Sqrt(directionX * directionX + directionY * directionY);
        // A zero direction gives a zero unit vector, so both the width offset and the run length
        // vanish and the end equals the origin.
        double ux = dirLen > 0 ? directionX / dirLen : 0;
        double uy = dirLen > 0 ? directionY / dirLen : 0;
        double widthFeet = RevitLengthUnits.ToFeet(widthMeters);
        double s = widthFeet / 2;
        // This offsets by half the width along (uy, −ux), opposite to sideward, and FlightOf adds
        // it back. With direction (1, 0) and width 1.2 m, the line moves 0.6 m toward −Y.
        double baseXFeet = RevitLengthUnits.ToFeet(originXMeters) + uy * s;
        double baseYFeet = RevitLengthUnits.ToFeet(originYMeters) + -ux * s;
        // Fewer than 2 risers clamp to zero treads. With 10 risers and 0.28 m treads: 9 × 0.28 =
        // 2.52 m.
        double runLengthFeet = RevitLengthUnits.ToFeet(treadDepthMeters) * Math.Max(riserCount - 1, 0);
        PointXYZ origin = new(baseXFeet, baseYFeet, zTop), end = new(
            baseXFeet + ux * runLengthFeet, baseYFeet + uy * runLengthFeet, zTop);
        return new StraightRunLayout(origin, end, widthFeet);
    }

    /// <summary>
    /// The reverse of <see cref="StraightRun"/>: the <see cref="StairFlightData"/> on a host level
    /// at <paramref name="baseLevelElevationMeters"/> whose straight run yields this layout. The
    /// layout's direction must be the ascent direction: the flight walks
    /// RunLengthFeet / (riserCount − 1) per tread along it. Returns null for a degenerate layout
    /// or a flight of fewer than 2 risers.
    /// </summary>
    public static StairFlightData? FlightOf(StraightRunLayout layout, int riserCount, double baseLevelElevationMeters)
    {
        // Both guards keep the divisors below away from zero: the run length and riserCount − 1.
        if (riserCount < 2 || !layout.HasPlanRun)
        {
            return null;
        }

        double runLengthFeet = layout.RunLengthFeet;
        // The direction comes back as a unit vector, so the original direction's magnitude cannot
        // be recovered.
        double ux = (layout.EndFeet.X - layout.OriginFeet.X) / runLengthFeet;
        double uy = (layout.EndFeet.Y - layout.OriginFeet.Y) / runLengthFeet;
        double halfWidth = layout.WidthFeet / 2;
        // Adding half the width along sideward (−uy, ux) undoes StraightRun's offset.
        double baseXMeters = RevitLengthUnits.ToMeters(layout.OriginFeet.X - uy * halfWidth);
        double baseYMeters = RevitLengthUnits.ToMeters(layout.OriginFeet.Y + ux * halfWidth);
        // Subtracting this call's level elevation gives z relative to that level. Passing a
        // different level than the forward call shifts ZTop by the difference.
        double zTopMeters = RevitLengthUnits.ToMeters(layout.OriginFeet.Z) - baseLevelElevationMeters;
        // The tread depth undoes the forward length: 2.52 m over 10 risers gives 0.28 m.
        return new StairFlightData(
            OriginXMeters: baseXMeters,
            OriginYMeters: baseYMeters,
            OriginZMeters: zTopMeters,
            DirectionX: ux,
            DirectionY: uy,
            WidthMeters: RevitLengthUnits.ToMeters(layout.WidthFeet),
            TreadDepthMeters: RevitLengthUnits.ToMeters(runLengthFeet / (riserCount - 1)),
            RiserCount: riserCount,
            IsStraight: true,
            BaseLevelElevationMeters: baseLevelElevationMeters);
    }
}
