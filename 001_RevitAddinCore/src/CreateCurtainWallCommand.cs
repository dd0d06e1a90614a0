/*
 * Immutable record describing one curtain wall to create: plan endpoints, elevations and height in
 * meters, U and V grid layouts, mullion sizes, and optional curve, profile, panel and grid data.
 * As an IElementCommand it reports a fixed kind, a fixed type authority and its start point as
 * anchor, and can return a copy moved in plan. Angles are left out of JSON while zero, and the
 * other marked fields while null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

public sealed partial record CreateCurtainWallCommand(
    string SourceName,
    double StartXMeters,
    double StartYMeters,
    double EndXMeters,
    double EndYMeters,
    double BaseElevationMeters,
    double HeightMeters,
    double BaseOffsetMeters,
    RevitName TypeName,
    string ULayout,
    double UValue,
    string UJustification,
    string VLayout,
    double VValue,
    string VJustification,
    double MullionWidthMeters,
    double MullionDepthMeters,
    string Function = "",
    IReadOnlyList<PointXY>? ElevationProfile = null,
    CurtainGridOverrides? GridOverrides = null,
    LevelRef BaseLevelName = default,
    LevelRef TopLevelName = default,
    bool EmptyPanels = false,
    bool? UAdjustForMullionSize = null,
    bool? VAdjustForMullionSize = null,
    CurtainMullionSlots? MullionSlots = null,
    CurtainPanelStatement? PanelType = null,
    PointXYZ? PointOnArcMeters = null,
    EllipseAxis? EllipseMeters = null,
    EquatableArray<PointXYZ>? ResolvedUGridAnchors = null,
    EquatableArray<PointXYZ>? ResolvedVGridAnchors = null,
    [property: JsonIgnoreAttribute(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ResolvedCurvedJointRejection = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    double UAngleRadians = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    double VAngleRadians = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    EquatableArray<CurtainPanelOverrideIntent>? PanelOverrides = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    EquatableArray<CurtainPanelFacetIntent>? PanelFacets = null)
    : IElementCommand
{
    // Reported as Stated whatever the field values are.
    public TypeAuthority Authority => TypeAuthority.Stated;

    public string Kind => "curtain_wall";

    // A new point is built from the start coordinates on each read; the end point plays no part.
    public PointXY? PrimaryAnchor => new(StartXMeters, StartYMeters);

    public IElementCommand TranslatedBy(double dxMeters, double dyMeters)
    {
        // The with copy shifts only X and Y values; elevations, height, offsets and the elevation
        // profile carry over unchanged. Example: dx 1, dy -2 moves start (0,0) to (1,-2), end
        // (5,0) to (6,-2), and arc point (2.5,1,4) to (3.5,-1,4), keeping Z; a null arc point
        // stays null.
        CreateCurtainWallCommand translated = this with
        {
            StartXMeters = StartXMeters + dxMeters,
            StartYMeters = StartYMeters + dyMeters,
            EndXMeters = EndXMeters + dxMeters,
            EndYMeters = EndYMeters + dyMeters,
            PointOnArcMeters = PointOnArcMeters is { } arc
                ? new PointXYZ(arc.X + dxMeters, arc.Y + dyMeters, arc.Z)
                : null,
            EllipseMeters = CreateMemberCommand.TranslateEllipse(EllipseMeters, dxMeters, dyMeters),
            ResolvedUGridAnchors =
                CurtainWallGeometry.TranslateAnchors(ResolvedUGridAnchors, dxMeters, dyMeters),
            ResolvedVGridAnchors =
                CurtainWallGeometry.TranslateAnchors(ResolvedVGridAnchors, dxMeters, dyMeters),
        };

        return translated;
    }
}
