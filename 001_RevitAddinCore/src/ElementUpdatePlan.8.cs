using System.Collections.Generic;

namespace RevitAddin.Core;

public static partial class ElementUpdatePlan
{
    private readonly partial record struct BuiltFlights(IReadOnlyList<StairFlightData> Runs, IReadOnlyList<FlightShape> Residue);

    /// <summary>
    /// Outline points are in feet but elevation is in meters; convert before combining.
    /// </summary>
    private readonly record struct LandingOnStair(IReadOnlyList<PointXYZ> RingFeet, double ElevationMeters);

    private enum StairLevelSlot { Base, Top, Elevation }
}
