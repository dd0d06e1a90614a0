using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>One grid cell's <see cref="CurtainPanelOverride"/>, still in rendering-tree shape: the zero-based grid indices
/// ride as ints (the Revit-coordinate pair widens to <see cref="GridCellCoordinate"/> on admission), and <see cref="Material"/>
/// is the upstream construct — nullable, statement shaped — adapted to the wire record at the host boundary.</summary>
public sealed record CurtainPanelOverrideIntent(
    int UIndex,
    int VIndex,
    CurtainPanelOverrideKind Kind,
    CurtainPanelMaterialIntent? Material = null,
    string? FamilyName = null,
    string? TypeName = null);

/// <summary>One rendering facet panel in host meters, carried from the phase 5 post-processing into the host admission
/// boundary: its boundary polygon (closed, counter-clockwise in the host's flattened frame — the admission's index walk
/// and seam clamp assume those two properties, stated once where the facet's construction folds the winding),
/// its extrusion thickness, the signed normal offset reconciling the rendering tile's outer face with the panel host's
/// reference plane and, where derived, the per-cell opening polygons. The host admits these only against a panel level
/// host's resolved UV frame and its claimed-host cell refusals; phase 5 admits nothing, so at the admission boundary the
/// carriage is untrusted input all over again.</summary>
public sealed record CurtainPanelFacetIntent(
    EquatableArray<PointXY> BoundaryMeters,
    double ThicknessMeters,
    double NormalOffsetMeters,
    CurtainPanelMaterialIntent? Material = null,
    EquatableArray<EquatableArray<PointXY>>? OpeningsMeters = null);
