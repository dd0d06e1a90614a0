/*
 * Describes one placeholder element to create from an imported source as an immutable record: box
 * size, location, level elevation, three rotations and a properties JSON string, plus an optional
 * mesh and material. Its anchor and translation use only the X/Y location.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

public sealed record CreateImportPlaceholderCommand(
    string SourceName,
    double WidthMeters,
    double DepthMeters,
    double HeightMeters,
    double LocationXMeters,
    double LocationYMeters,
    double LocationZMeters,
    double LevelElevationMeters,
    double RotationXRadians,
    double RotationYRadians,
    double RotationZRadians,
    string PropertiesJson,
    LevelRef LevelName = default,
    ImportPlaceholderMesh? Mesh = null,
    ImportPlaceholderMaterial? Material = null) : IElementCommand
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcType { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceCategory { get; init; }

    public TypeAuthority Authority => TypeAuthority.Stated;
    public string Kind => "family";
    public PointXY? PrimaryAnchor =>
        new(LocationXMeters, LocationYMeters);

    /// <summary>
    /// Returns a shifted copy that leaves Z, level elevation and rotations unchanged, so moving
    /// location (5, 3) by (2, -1) gives (7, 2).
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with
        {
            LocationXMeters = LocationXMeters + dxMeters,
            LocationYMeters = LocationYMeters + dyMeters
        };
}
