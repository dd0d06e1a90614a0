using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Previous values of a held element's editable numeric/level properties.
/// Named floating-point literals (NaN, Infinity) are accepted on every number.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record HeldValues(
    PersistedLevel? BaseLevel = null,
    double? BaseElevationMeters = null,
    PersistedLevel? TopLevel = null,
    double? TopElevationMeters = null,
    double? HeightMeters = null,
    double? TopOffsetMeters = null,
    double? BaseOffsetMeters = null,
    string? LocationLineRef = null,
    double? StartXMeters = null, double? StartYMeters = null,
    double? EndXMeters = null, double? EndYMeters = null,
    PointXYZ? PointOnArcMeters = null, EllipseAxis? EllipseMeters = null,
    string? StructuralUsage = null,
    PersistedLevel? Level = null,
    double? LevelElevationMeters = null,
    double? FireRatingHours = null,
    string? RoomNumber = null)
{
    /// <summary>
    /// Each property repeats its constructor parameter only to carry the JSON name and the
    /// null-skipping rule. A null member is left out of the written JSON and reads back as null.
    /// The Onto methods read null as "keep the command's value", except for the wall's arc point
    /// and ellipse.
    /// </summary>
    [JsonPropertyName("base_level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PersistedLevel? BaseLevel { get; init; } = BaseLevel;

    [JsonPropertyName("base_elevation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BaseElevationMeters { get; init; } = BaseElevationMeters;

    [JsonPropertyName("top_level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PersistedLevel? TopLevel { get; init; } = TopLevel;

    [JsonPropertyName("top_elevation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? TopElevationMeters { get; init; } = TopElevationMeters;

    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? HeightMeters { get; init; } = HeightMeters;

    [JsonPropertyName("top_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? TopOffsetMeters { get; init; } = TopOffsetMeters;

    [JsonPropertyName("base_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BaseOffsetMeters { get; init; } = BaseOffsetMeters;

    [JsonPropertyName("location_line")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LocationLineRef { get; init; } = LocationLineRef;

    [JsonPropertyName("start_x")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? StartXMeters { get; init; } = StartXMeters;

    [JsonPropertyName("start_y")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? StartYMeters { get; init; } = StartYMeters;

    [JsonPropertyName("end_x")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? EndXMeters { get; init; } = EndXMeters;

    [JsonPropertyName("end_y")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? EndYMeters { get; init; } = EndYMeters;

    [JsonPropertyName("point_on_arc")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PointXYZ? PointOnArcMeters { get; init; } = PointOnArcMeters;

    [JsonPropertyName("ellipse")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EllipseAxis? EllipseMeters { get; init; } = EllipseMeters;

    [JsonPropertyName("structural_usage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StructuralUsage { get; init; } = StructuralUsage;

    [JsonPropertyName("level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PersistedLevel? Level { get; init; } = Level;

    [JsonPropertyName("level_elevation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LevelElevationMeters { get; init; } = LevelElevationMeters;

    /// <summary>
    /// The fire rating can hold NaN. The number handling on this type writes NaN as the string
    /// "NaN"; without it, System.Text.Json throws when serializing a non-finite double. OntoFloor
    /// reads a held NaN as "clear the rating", which is different from null, since null keeps it.
    /// </summary>
    [JsonPropertyName("fire_rating_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FireRatingHours { get; init; } = FireRatingHours;

    [JsonPropertyName("room_number")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RoomNumber { get; init; } = RoomNumber;

    /// <summary>
    /// Captures a wall create's base/top levels, elevations, offsets, location
    /// line, geometry, structural usage and fire rating.
    /// </summary>
    public static HeldValues OfWall(CreateWallCommand wall)
    {
        ArgumentNullException.ThrowIfNull(wall);
        // The arguments up to StructuralUsage are positional and must follow the constructor's
        // parameter order. Most of them are double?, so a swap (StartY before StartX, say) still
        // compiles and stores values under the wrong names. Level and LevelElevationMeters come
        // next in that order and are skipped, so FireRatingHours has to be named.
        return new HeldValues(
            PersistedLevel.Of(wall.BaseLevelName), wall.BaseElevationMeters,
            PersistedLevel.Of(wall.TopLevelName), wall.TopElevationMeters, wall.HeightMeters, wall.TopOffsetMeters, wall.BaseOffsetMeters,
            wall.LocationLineRef,
            wall.StartXMeters, wall.StartYMeters, wall.EndXMeters, wall.EndYMeters,
            wall.PointOnArcMeters, wall.EllipseMeters,
            wall.StructuralUsage,
            FireRatingHours: InstanceFireRating.HoursOf(wall));
    }

    /// <summary>
    /// Captures a floor create's level, level elevation and fire rating;
    /// all other members stay null.
    /// </summary>
    public static HeldValues OfFloor(CreateFloorCommand floor)
    {
        ArgumentNullException.ThrowIfNull(floor);
        return new HeldValues(
            Level: PersistedLevel.Of(floor.LevelName),
            LevelElevationMeters: floor.LevelElevationMeters,
            FireRatingHours: InstanceFireRating.HoursOf(floor));
    }

    /// <summary>
    /// Captures a wall-hosted covering create's level and level elevation;
    /// all other members stay null.
    /// </summary>
    public static HeldValues OfCovering(CreateWallHostedCoveringCommand covering)
    {
        ArgumentNullException.ThrowIfNull(covering);
        // A covering captures no fire rating, so FireRatingHours stays null here.
        return new HeldValues(
            Level: PersistedLevel.Of(covering.LevelName),
            LevelElevationMeters: covering.LevelElevationMeters);
    }

    /// <summary>
    /// Writes the held values onto the wall command, keeping the command's
    /// value wherever no held value is carried. The arc point and ellipse are
    /// always taken from the held values.
    /// </summary>
    public CreateWallCommand OntoWall(CreateWallCommand wall)
    {
        ArgumentNullException.ThrowIfNull(wall);
        // PointOnArcMeters and EllipseMeters have no fallback. A null held value clears the
        // command's arc point or ellipse instead of keeping it. Every other member falls back to
        // the command's value only when the held value is null.
        return wall with
        {
            BaseLevelName = BaseLevel?.ToLevelRef() ?? wall.BaseLevelName,
            BaseElevationMeters = BaseElevationMeters ?? wall.BaseElevationMeters,
            TopLevelName = TopLevel?.ToLevelRef() ?? wall.TopLevelName,
            TopElevationMeters = TopElevationMeters ?? wall.TopElevationMeters,
            HeightMeters = HeightMeters ?? wall.HeightMeters,
            TopOffsetMeters = TopOffsetMeters ?? wall.TopOffsetMeters,
            BaseOffsetMeters = BaseOffsetMeters ?? wall.BaseOffsetMeters,
            LocationLineRef = LocationLineRef ?? wall.LocationLineRef,
            StartXMeters = StartXMeters ?? wall.StartXMeters,
            StartYMeters = StartYMeters ?? wall.StartYMeters,
            EndXMeters = EndXMeters ?? wall.EndXMeters,
            EndYMeters = EndYMeters ?? wall.EndYMeters,
            PointOnArcMeters = PointOnArcMeters,
            EllipseMeters = EllipseMeters,
            StructuralUsage = StructuralUsage ?? wall.StructuralUsage,
            FireRatingHours = FireRatingHours ?? wall.FireRatingHours,
        };
    }

    /// <summary>
    /// Writes the held level, elevation and fire rating onto the floor
    /// command, keeping the command's value wherever no held value is carried.
    /// A held NaN fire rating is written as null.
    /// </summary>
    public CreateFloorCommand OntoFloor(CreateFloorCommand floor)
    {
        ArgumentNullException.ThrowIfNull(floor);
        // Level and elevation go through OnLevel. The fire rating is set afterwards on its result,
        // so the rating written is the held one (or the command's) whatever OnLevel carries over.
        CreateFloorCommand folded = floor.OnLevel(
            Level?.ToLevelRef() ?? floor.LevelName,
            LevelElevationMeters ?? floor.LevelElevationMeters);
        // There are three cases. A null held rating keeps floor.FireRatingHours, a held NaN writes
        // null, and any other held number, e.g. 2.0, is written as 2.0.
        return folded with
        {
            FireRatingHours = FireRatingHours is { } hours
                ? (double.IsNaN(hours) ? (double?)null : hours)
                : floor.FireRatingHours,
        };
    }

    /// <summary>
    /// Writes the held level and elevation onto the covering command, keeping
    /// the command's value wherever no held value is carried.
    /// </summary>
    public CreateWallHostedCoveringCommand OntoCovering(CreateWallHostedCoveringCommand covering)
    {
        ArgumentNullException.ThrowIfNull(covering);
        // Only level and elevation are written. Any other held member is ignored for coverings,
        // even when it is set.
        return covering with
        {
            LevelName = Level?.ToLevelRef() ?? covering.LevelName,
            LevelElevationMeters = LevelElevationMeters ?? covering.LevelElevationMeters,
        };
    }
}
