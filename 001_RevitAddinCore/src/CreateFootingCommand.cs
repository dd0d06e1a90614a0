using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Builds a structural footing from position and size in meters.
///
/// <para><c>FootingKind</c> is either <c>"pad"</c> (the default, a free-standing
/// footing placed at its location and moved by translation) or <c>"strip"</c>
/// (hosted on the wall named by <c>WallSourceName</c>; it has no anchor point
/// of its own and is left unchanged by translation).</para>
///
/// <para><c>LevelElevationMeters</c> is not serialized and takes no part in
/// equality or hashing.</para>
/// </summary>
public sealed record CreateFootingCommand(
    string SourceName,
    double LocationXMeters,
    double LocationYMeters,
    double LocationZMeters,
    [property: JsonIgnore] double LevelElevationMeters,
    double WidthMeters,
    double LengthMeters,
    double DepthMeters,
    RevitName Family = default,
    RevitName TypeName = default,
    LevelRef LevelName = default,
    // Default "pad".
    string FootingKind = "pad",
    // Optional. The source name of the wall that hosts a "strip" footing.
    string WallSourceName = "",
    // Optional line anchor in meters; null means the footing is placed at its point.
    FootingLine? LocationLine = default,
    string DslTypeName = "",
    string DslCategory = "",
    TypeAuthority Authority = TypeAuthority.Stated
) : IElementCommand
{
    // Footings are root elements except the strip form, which depends on
    // its hosting wall.
    public string Kind => "footing";

    /// <summary>
    /// Any FootingKind other than exactly "strip" (case-sensitive) counts as a pad. A strip reports
    /// WallSourceName as its host even when that is empty.
    /// </summary>
    public string? HostSourceName => (FootingKind == "strip") ? WallSourceName : null;

    /// <summary>
    /// A strip footing has no anchor of its own, so callers get null instead of its location point.
    /// </summary>
    public PointXY? PrimaryAnchor =>
        (FootingKind == "strip") ? null : new PointXY(LocationXMeters, LocationYMeters);

    /// <summary>
    /// A strip returns this same instance unmoved. A pad shifts only X and Y, keeping Z and
    /// LocationLine. For example, a pad at (2, 3) moved by (1, -0.5) ends at (3, 2.5).
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        (FootingKind == "strip")
            ? this
            : this with { LocationXMeters = LocationXMeters + dxMeters, LocationYMeters = LocationYMeters + dyMeters };

    /// <summary>
    /// Compares every field except LevelElevationMeters, so commands differing only in that value
    /// are equal.
    /// </summary>
    public bool Equals(CreateFootingCommand? other) =>
        other is not null
        && SourceName == other.SourceName
        && LocationXMeters.Equals(other.LocationXMeters)
        && LocationYMeters.Equals(other.LocationYMeters)
        && LocationZMeters.Equals(other.LocationZMeters)
        && WidthMeters.Equals(other.WidthMeters)
        && LengthMeters.Equals(other.LengthMeters)
        && DepthMeters.Equals(other.DepthMeters)
        && Family.Equals(other.Family)
        && TypeName.Equals(other.TypeName)
        && LevelName.Equals(other.LevelName)
        && FootingKind == other.FootingKind
        && WallSourceName == other.WallSourceName
        && Nullable.Equals(LocationLine, other.LocationLine)
        && DslTypeName == other.DslTypeName
        && DslCategory == other.DslCategory
        && Authority == other.Authority;

    /// <summary>
    /// Hashes the same fields as Equals. The calls are nested because one Combine takes at most
    /// eight values.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            HashCode.Combine(SourceName, LocationXMeters, LocationYMeters, LocationZMeters),
            WidthMeters,
            LengthMeters,
            DepthMeters,
            HashCode.Combine(Family, TypeName, LevelName, FootingKind, WallSourceName, LocationLine),
            HashCode.Combine(DslTypeName, DslCategory, Authority));
}
