using FlightData = RevitAddin.Core.StairFlightData;

namespace RevitAddin.Core;

public static partial class ElementUpdatePlan
{
    private readonly partial record struct RailingTypeRequest;

    /// <summary>One wall opening: where it sits along the wall, how high its bottom is, and its size.</summary>
    private readonly record struct WallCutSpan(double MiddleMeters, double BottomMeters, double Width, double Height);

    /// <summary>One wall opening: its origin, sill height and size, in meters.</summary>
    private readonly record struct WallCut(double OriginXMeters, double OriginYMeters, double SillMeters, double WidthMeters, double HeightMeters);

    /// <summary>
    /// Railings built for one stair, kept with the Derived flag. Record equality compares Rails by
    /// reference, not item by item, so two values holding separate lists with the same railings are
    /// not equal.
    /// </summary>
    private readonly record struct BuiltRails(bool Derived, IReadOnlyList<RailOnStair> Rails);

    /// <summary>One railing on a stair: its path, height, base offset and type.</summary>
    private readonly record struct RailOnStair(string SourceName, IReadOnlyList<PointXYZ> PathMeters, double HeightMeters, double BaseOffsetMeters, string Kind, double? GripDiameterMeters, RevitName? FamilyTypeKey, double? BalusterSpacingMeters);

    /// <summary>A floor's own elevation, still tagged with that floor.</summary>
    private readonly record struct StairLevelOf(StairLevelSlot Slot, double ElevationMeters);

    /// <summary>One flight already paired with its own landings' elevations.</summary>
    private readonly record struct FlightShape(StairFlightData Flight, StairLevelOf Base, StairLevelOf? Top);
}
