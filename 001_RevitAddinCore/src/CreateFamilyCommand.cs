/*
 * Describes one placement of a loaded family type: position in meters, level, rotation, optional
 * host, optional drafted path and optional sizes and bounds. The record is serialized with
 * System.Text.Json, so null-only members are left out of the output and plan bounds are never
 * written. Its IElementCommand members give a kind tag, a planar anchor and a shifted copy, and
 * HostSourceName names the host command that must come first.
 */
using System.Text.Json.Serialization;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Instantiate a loaded family type at a point.
/// </summary>
public sealed record CreateFamilyCommand(
    string SourceName, RevitName FamilyTypeName,
    double LocationXMeters, double LocationYMeters, double LocationZMeters,
    double LevelElevationMeters, double RotationZRadians,
    LevelRef LevelName = default, bool Mirrored = false,
    RevitName Family = default, string DslTypeName = "", bool TypeNameAuthored = true,
    double WidthMeters = 0, double DepthMeters = 0, double HeightMeters = 0,
    string DslCategory = "",
    TypeAuthority Authority = TypeAuthority.Stated,
    [property: JsonIgnore] Wire.FamilyPlanBounds LibraryPlacementBounds = null,
    EvidenceStampPlan EvidenceStamps = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] FamilyBodyBounds PhysicalBounds = null,
    [property: JsonIgnore] Wire.FamilyPlanBounds DrawingPlanBounds = null,
    string HostId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] EquatableArray<InstanceParameterIntent>? InstanceParameters = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointXYZ? PathStart = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointXYZ? PathEnd = null) : IElementCommand
{
    /// <summary>Omitted from JSON when absent.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostId { get; init; } = HostId;
    /// <summary>
    /// Every instance returns the same fixed tag "family", whatever its field values.
    /// </summary>
    public string Kind => "family";

    /// <summary>
    /// Host that must be applied before this command.
    /// </summary>
    [JsonIgnore]
    public string? HostSourceName => HostId;

    /// <summary>Whether placement follows an authored drafted curve.</summary>
    [JsonIgnore]
    public bool HasPath => PathStart is not null && PathEnd is not null;

    /// <summary>
    /// Never null: the anchor is always the X and Y of the location, while Z, level and any path
    /// are ignored.
    /// </summary>
    public PointXY? PrimaryAnchor => new(LocationXMeters, LocationYMeters);

    /// <summary>
    /// The with-expression returns a new record; the original is untouched. Location and both path
    /// ends move by the same offsets, Z stays as it is, and a missing path end stays null. For
    /// example, a location of (2, 3) moved by (1, -0.5) becomes (3, 2.5). All other members are
    /// copied unchanged.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with
        {
            LocationXMeters = LocationXMeters + dxMeters,
            LocationYMeters = LocationYMeters + dyMeters,
            PathStart = PathStart is { } start
                ? new PointXYZ(start.X + dxMeters, start.Y + dyMeters, start.Z)
                : null,
            PathEnd = PathEnd is { } end
                ? new PointXYZ(end.X + dxMeters, end.Y + dyMeters, end.Z)
                : null
        };
}
