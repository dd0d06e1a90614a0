/*
 * Defines immutable value types for stair flight geometry and stair landings, plus a ramp creation
 * command that carries flights and landings between a base and a top level. Horizontal moves run
 * top-down: CreateRampCommand.TranslatedBy calls ShiftedBy on every flight and landing, and builds
 * a new command with the elevations and level names unchanged. Landings and the ramp command
 * replace record equality with element-wise list comparison. Their hash codes combine list counts
 * rather than contents, so equal values still hash alike. A landing can also be turned into a
 * floor command placed relative to a chosen host level.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Straight or spiral stair flight geometry.
/// </summary>
public readonly record struct StairFlightData(
    double OriginXMeters,
    double OriginYMeters,
    double OriginZMeters,
    double DirectionX,
    double DirectionY,
    double WidthMeters,
    double TreadDepthMeters,
    int RiserCount,
    bool IsStraight,
    // Spiral-only fields. Ignored when IsStraight == true.
    double CenterXMeters = 0.0,
    double CenterYMeters = 0.0,
    double InnerRadiusMeters = 0.0,
    double StartAngleRadians = 0.0,
    double SweepAngleRadians = 0.0,
    double? NosingProjectionMeters = null,
    string? RiserKind = null,
    double BaseLevelElevationMeters = 0.0,
    double? TopLevelElevationMeters = null
)
{
    /// <summary>
    /// Content-identity carrier. Excluded from JSON.
    /// </summary>
    [JsonIgnore]
    public StairFlightIdentity? Identity { get; init; }

    /// <summary>
    /// Declared outside the positional list, so it can only be set through an object initializer or
    /// a with-expression; it is 0 unless set.
    /// </summary>
    public double LandingAngleRadians { get; init; } = 0.0;

    /// <summary>
    /// Moves the origin by the offset, but moves the centre only for spiral flights, since straight
    /// flights ignore the centre. For example, origin (1,2) with dx=3, dy=-1 becomes (4,1), and a
    /// spiral centre (5,5) becomes (8,4). The with-expression carries every other value over
    /// unchanged, including Identity and LandingAngleRadians.
    /// </summary>
    public StairFlightData ShiftedBy(double dxMeters, double dyMeters) =>
        this with
        {
            OriginXMeters = OriginXMeters + dxMeters,
            OriginYMeters = OriginYMeters + dyMeters,
            CenterXMeters = IsStraight ? CenterXMeters : CenterXMeters + dxMeters,
            CenterYMeters = IsStraight ? CenterYMeters : CenterYMeters + dyMeters,
        };
}

/// <summary>
/// Landing polygon of a stair, with its level elevation and thickness.
/// </summary>
public readonly record struct StairLandingData
{
    /// <summary>
    /// Stores the boundary list as given with no validation, so callers should check
    /// HasBuildableBoundary before building a face from it.
    /// </summary>
    public StairLandingData(
        IReadOnlyList<PointXY> boundaryMeters,
        double levelElevationMeters,
        double thicknessMeters,
        LevelRef levelName = default
    )
    {
        BoundaryMeters = boundaryMeters;
        LevelElevationMeters = levelElevationMeters;
        ThicknessMeters = thicknessMeters;
        LevelName = levelName;
    }

    public IReadOnlyList<PointXY> BoundaryMeters { get; }

    /// <summary>
    /// True iff <see cref="BoundaryMeters"/> is non-null and carries at
    /// least three vertices — the minimum a polygon needs to bound a face.
    /// </summary>
    public bool HasBuildableBoundary => BoundaryMeters is { Count: >= 3 };

    public double LevelElevationMeters { get; }

    public double ThicknessMeters { get; }

    public LevelRef LevelName { get; }

    /// <summary>
    /// Compares boundary vertices one by one, in order. The same polygon starting at a different
    /// vertex, or wound the other way, is therefore unequal. Record equality would have compared
    /// only the list references.
    /// </summary>
    public bool Equals(StairLandingData other) =>
        LevelElevationMeters.Equals(other.LevelElevationMeters)
        && LevelName.Equals(other.LevelName)
        && ThicknessMeters.Equals(other.ThicknessMeters)
        && BoundaryMeters.SequenceEqual(other.BoundaryMeters);

    /// <summary>
    /// Only the boundary's vertex count goes into the hash. This stays consistent with Equals,
    /// because equal landings always have boundaries of the same length; landings that differ only
    /// in vertex positions will share a hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(LevelElevationMeters, LevelName, ThicknessMeters, BoundaryMeters.Count);

    /// <summary>
    /// Shift matching <see cref="StairFlightData.ShiftedBy"/>.
    /// </summary>
    public StairLandingData ShiftedBy(double dxMeters, double dyMeters) =>
        new(
            RigidTranslationGeometry.Shift(BoundaryMeters, dxMeters, dyMeters),
            LevelElevationMeters,
            ThicknessMeters,
            LevelName
        );

    /// <summary>
    /// Converts this landing into a <see cref="CreateFloorCommand"/> hosted
    /// at <paramref name="hostLevelElevationMeters"/>, offset by the
    /// landing's elevation relative to that host level.
    /// </summary>
    public CreateFloorCommand AsFloor(string sourceName, double hostLevelElevationMeters) =>
        new CreateFloorCommand(
            sourceName,
            BoundaryMeters,
            hostLevelElevationMeters,
            ThicknessMeters,
            structuralRole: "",
            layers: null,
            LevelName,
            LevelElevationMeters - hostLevelElevationMeters
        );
}

/// <summary>
/// Mutation that creates a ramp from its flights and landings.
/// </summary>
public sealed record CreateRampCommand : IElementCommand
{
    private readonly string source_name;
    private readonly double base_level_elevation_meters;
    private readonly double top_level_elevation_meters;
    private readonly LevelRef base_level_name;
    private readonly LevelRef top_level_name;
    private readonly IReadOnlyList<RampFlightData> flights;
    private readonly IReadOnlyList<StairLandingData> landings;

    public TypeAuthority Authority => TypeAuthority.Stated;

    public CreateRampCommand(
        string sourceName,
        double baseLevelElevationMeters,
        double topLevelElevationMeters,
        IReadOnlyList<RampFlightData> flights,
        IReadOnlyList<StairLandingData>? landings = null,
        LevelRef baseLevelName = default,
        LevelRef topLevelName = default
    )
    {
        source_name = sourceName;
        base_level_elevation_meters = baseLevelElevationMeters;
        top_level_elevation_meters = topLevelElevationMeters;
        this.flights = flights;
        // A null landings argument becomes an empty array, so Landings, Count and SequenceEqual
        // never see null for landings.
        this.landings = landings ?? Array.Empty<StairLandingData>();
        base_level_name = baseLevelName;
        top_level_name = topLevelName;
    }

    public string SourceName => source_name;

    public double BaseLevelElevationMeters => base_level_elevation_meters;

    public double TopLevelElevationMeters => top_level_elevation_meters;

    public LevelRef BaseLevelName => base_level_name;

    public LevelRef TopLevelName => top_level_name;

    public IReadOnlyList<RampFlightData> Flights => flights;

    public IReadOnlyList<StairLandingData> Landings => landings;

    public string Kind => "ramp";

    /// <summary>
    /// Flights and landings must match element-wise and in the same order. Landings are compared
    /// through StairLandingData.Equals, so their boundaries are compared vertex by vertex.
    /// </summary>
    public bool Equals(CreateRampCommand? other) =>
        other is not null
        && SourceName == other.SourceName
        && BaseLevelElevationMeters.Equals(other.BaseLevelElevationMeters)
        && TopLevelElevationMeters.Equals(other.TopLevelElevationMeters)
        && BaseLevelName.Equals(other.BaseLevelName)
        && TopLevelName.Equals(other.TopLevelName)
        && Flights.SequenceEqual(other.Flights)
        && Landings.SequenceEqual(other.Landings);

    /// <summary>
    /// Uses the list counts instead of their contents, which matches Equals: commands with equal
    /// flight and landing sequences always have the same counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            SourceName,
            BaseLevelElevationMeters,
            TopLevelElevationMeters,
            BaseLevelName,
            TopLevelName,
            Flights.Count,
            Landings.Count
        );

    /// <inheritdoc />
    public PointXY? PrimaryAnchor =>
        Flights.Count > 0 ? new PointXY(Flights[0].OriginXMeters, Flights[0].OriginYMeters) : null;

    /// <summary>
    /// The move is horizontal only, so both level elevations and names are copied unchanged. ToList
    /// materialises each shifted list once, so the new command holds fixed lists instead of lazy
    /// projections that would re-run ShiftedBy on every enumeration.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        new CreateRampCommand(
            SourceName,
            BaseLevelElevationMeters,
            TopLevelElevationMeters,
            Flights.Select(f => f.ShiftedBy(dxMeters, dyMeters)).ToList(),
            Landings.Select(l => l.ShiftedBy(dxMeters, dyMeters)).ToList(),
            BaseLevelName,
            TopLevelName
        );
}
