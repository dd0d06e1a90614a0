using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Creates a room separator line on a Level, running from a start point to an
/// end point. When <see cref="PointOnArcMeters"/> is set the line is an arc
/// through that point; otherwise it is straight.
/// </summary>
public sealed record CreateRoomSeparatorCommand(
    string SourceName,
    double StartXMeters,
    double StartYMeters,
    double EndXMeters,
    double EndYMeters,
    double BaseElevationMeters,
    LevelRef BaseLevelName = default,
    PointXY? PointOnArcMeters = null
) : IElementCommand
{
    /// <summary>
    /// Fixed at Stated for every room separator, whereas the column takes its authority as a
    /// constructor parameter.
    /// </summary>
    public TypeAuthority Authority => TypeAuthority.Stated;

    /// <summary>
    /// Constant tag for this command type; it does not depend on any of the record's values.
    /// </summary>
    public string Kind => "room_separator";

    /// <summary>Start endpoint — used to spatially anchor this command.</summary>
    public PointXY? PrimaryAnchor => new(StartXMeters, StartYMeters);

    /// <summary>
    /// A pure shift: start, end and the optional arc point all move by the same offset, so a curved
    /// line keeps its shape. An arc point left in place would bend the arc through a different
    /// spot. Elevation and level stay as they are. For example, start (1, 2) shifted by (0.5, -1)
    /// becomes (1.5, 1).
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with
        {
            StartXMeters = StartXMeters + dxMeters,
            StartYMeters = StartYMeters + dyMeters,
            EndXMeters = EndXMeters + dxMeters,
            EndYMeters = EndYMeters + dyMeters,
            PointOnArcMeters = PointOnArcMeters is PointXY p ? new PointXY(p.X + dxMeters, p.Y + dyMeters) : null,
        };
}

/// <summary>
/// Creates a single column instance.
///
/// <para>
/// <b>Geometry model.</b> Position is a plan location plus a base elevation
/// and a top elevation, all in meters. The cross-section is given either as
/// a radius (circular) or as a <see cref="CrossSectionWidthMeters"/> +
/// <see cref="CrossSectionDepthMeters"/> pair. <c>RotationZRadians</c>
/// rotates the column instance around its own Z-axis.
/// </para>
///
/// <para>
/// <b>Family-type lookup.</b> The Revit identity is <see cref="Family"/> +
/// <see cref="TypeName"/>; the target-neutral identity is
/// <see cref="DslTypeName"/> + <see cref="DslCategory"/>, both empty by default.
/// </para>
///
/// <para>
/// <b>Fire rating.</b> <see cref="FireRatingHours"/> is optional; null means
/// no fire rating is asserted for the column.
/// </para>
/// </summary>
public sealed record CreateColumnCommand(
    string SourceName,
    double LocationXMeters,
    double LocationYMeters,
    double BaseElevationMeters,
    double TopElevationMeters,
    double CrossSectionRadiusMeters,
    double CrossSectionWidthMeters,
    double CrossSectionDepthMeters,
    double HeightMeters,
    double RotationZRadians = 0.0,
    double BaseOffsetMeters = 0.0,
    double TopOffsetMeters = 0.0,
    RevitName Family = default,
    RevitName TypeName = default,
    LevelRef BaseLevelName = default,
    LevelRef TopLevelName = default,
    ColumnKind ColumnKind = ColumnKind.Structural,
    ISectionDimensions? ISection = null,
    double? FireRatingHours = null,
    FramingMaterial? Material = null,
    string DslTypeName = "",
    string DslCategory = "",
    TypeAuthority Authority = TypeAuthority.Stated
) : IFireRatedInstanceCommand, IElementCommand
{
    public string Kind => "column";

    /// <summary>
    /// True when this column's cross-section is circular: only the radius is
    /// populated, while <c>Width</c> and <c>Depth</c> are unset.
    /// </summary>
    [JsonIgnore]
    public bool IsCircularSection =>
        CrossSectionRadiusMeters > 0.0
        && CrossSectionWidthMeters <= 0.0
        && CrossSectionDepthMeters <= 0.0;

    /// <summary>
    /// Width along the column's local X-axis. Falls back to <c>2*Radius</c> when
    /// only the radius is populated, and to 0 when neither is set.
    /// </summary>
    [JsonIgnore]
    public double EffectiveSectionWidthMeters =>
        CrossSectionWidthMeters > 0.0 ? CrossSectionWidthMeters
        : CrossSectionRadiusMeters > 0.0 ? 2.0 * CrossSectionRadiusMeters
        : 0.0;

    /// <summary>
    /// Depth along the column's local Y-axis. Falls back to <c>2*Radius</c> when
    /// Depth itself is unset, and to 0 when neither is set.
    /// </summary>
    [JsonIgnore]
    public double EffectiveSectionDepthMeters =>
        CrossSectionDepthMeters > 0.0 ? CrossSectionDepthMeters
        : CrossSectionRadiusMeters > 0.0 ? 2.0 * CrossSectionRadiusMeters
        : 0.0;

    /// <summary>Column location — used to spatially anchor this command.</summary>
    public PointXY? PrimaryAnchor => new(LocationXMeters, LocationYMeters);

    /// <summary>
    /// Only the plan location moves. Elevations, offsets, levels and RotationZRadians stay
    /// unchanged, since a sideways shift neither turns the column nor changes its height.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with
        {
            LocationXMeters = LocationXMeters + dxMeters,
            LocationYMeters = LocationYMeters + dyMeters,
        };
}
