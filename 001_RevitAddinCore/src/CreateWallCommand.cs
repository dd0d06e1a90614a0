/*
 * Holds an immutable request to create a wall, with geometry in meters plus type, layer and level
 * data, and serves it through the layered-host command interface. Its only behaviour is
 * translation, which returns a shifted copy and leaves the original unchanged.
 */
using System.Collections.Generic;

namespace RevitAddin.Core;

public sealed record CreateWallCommand(
    string SourceName,
    double StartXMeters,
    double StartYMeters,
    double EndXMeters,
    double EndYMeters,
    double BaseElevationMeters,
    double HeightMeters,
    double ThicknessMeters,
    bool IsExternal,
    string Function,
    RevitName TypeName,
    bool Flipped = false,
    double BaseOffsetMeters = 0,
    double TopOffsetMeters = 0,
    string LocationLineRef = "wall_centerline",
    string? JoinTypeStart = null,
    bool JoinAllowedStart = true,
    string? JoinTypeEnd = null,
    bool JoinAllowedEnd = true,
    string StructuralUsage = "",
    string WallKindName = "",
    double FireRatingHours = double.NaN,
    IReadOnlyList<PointXY>? ElevationProfile = null,
    EquatableArray<MaterialLayerSpec> Layers = default,
    LevelRef BaseLevelName = default,
    LevelRef TopLevelName = default,
    double TopElevationMeters = double.NaN,
    PointXYZ? PointOnArcMeters = null,
    EllipseAxis? EllipseMeters = null,
    StatedShellCounts StatedCore = default,
    SourceWallAssemblySpec? AssemblySource = null,
    EquatableArray<WallPatchRing>? ElevationOpenings = null,
    string TypeMark = "") : ILayeredHostCommand
{
    /// <summary>
    /// Every wall reports Stated authority, whatever its field values.
    /// </summary>
    public TypeAuthority Authority => TypeAuthority.Stated;
    public string Kind => "wall";
    IReadOnlyList<MaterialLayerSpec> ILayeredHostCommand.Layers => Layers;
    /// <summary>
    /// The anchor is the start point, so it moves together with TranslatedBy.
    /// </summary>
    public PointXY? PrimaryAnchor => new(StartXMeters, StartYMeters);
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters)
    {
        // Only plan X/Y values shift; elevations, the arc point's Z, ElevationProfile and
        // ElevationOpenings stay as they are. For example, dx=2, dy=-1 moves start (0,0) to
        // (2,-1), and a null arc point stays null.
        return this with
        {
            StartXMeters = StartXMeters + dxMeters,
            StartYMeters = StartYMeters + dyMeters,
            EndXMeters = EndXMeters + dxMeters,
            EndYMeters = EndYMeters + dyMeters,
            PointOnArcMeters = PointOnArcMeters is { } p ? new PointXYZ(p.X + dxMeters, p.Y + dyMeters, p.Z) : null,
            EllipseMeters = CreateMemberCommand.TranslateEllipse(EllipseMeters, dxMeters, dyMeters),
        };
    }
}
