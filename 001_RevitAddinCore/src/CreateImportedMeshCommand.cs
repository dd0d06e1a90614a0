/*
 * Describes an imported mesh to place under a stated IFC type, positioned like the placeholder
 * command but with a required mesh and no box dimensions.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

public sealed record CreateImportedMeshCommand(
    string SourceName,
    string IfcType,
    ImportPlaceholderMesh Mesh,
    double LocationXMeters,
    double LocationYMeters,
    double LocationZMeters,
    double LevelElevationMeters,
    double RotationXRadians,
    double RotationYRadians,
    double RotationZRadians,
    string PropertiesJson,
    LevelRef LevelName = default) : IElementCommand
{
    public TypeAuthority Authority => TypeAuthority.Stated;
    public string Kind => "family";
    public PointXY? PrimaryAnchor =>
        new(LocationXMeters, LocationYMeters);

    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with
        {
            LocationXMeters = LocationXMeters + dxMeters,
            LocationYMeters = LocationYMeters + dyMeters
        };

    /// <summary>
    /// The three rotations travel packed in a PointXYZ as X, Y and Z radians, and the frame is
    /// rebuilt on every read of this property.
    /// </summary>
    public ImportPlaceholderFrame Frame => ImportPlaceholderGeometry.Frame(
        new PointXYZ(LocationXMeters, LocationYMeters, LocationZMeters),
        new PointXYZ(RotationXRadians, RotationYRadians, RotationZRadians),
        LevelElevationMeters);
}
