/*
 * Two immutable commands describe elements to create: a framing member defined by start and end
 * points in meters, and a toposolid defined by a boundary, a thickness, optional layers and relief
 * points. Each exposes a kind string, a plan anchor point and a TranslatedBy method that returns a
 * moved copy. The toposolid command turns null lists into empty arrays and defines its own
 * equality, so list contents rather than list references decide whether two commands match.
 */
using System.Diagnostics.CodeAnalysis;
using RevitAddin.Core.Wire;
using RevitAddin.Core.Wire.Options;

namespace RevitAddin.Core;

public sealed record CreateMemberCommand(
    string SourceName,
    double StartXMeters, double StartYMeters, double StartZMeters,
    double EndXMeters, double EndYMeters, double EndZMeters,
    double LevelElevationMeters,
    double CrossSectionWidthMeters, double CrossSectionDepthMeters,
    RevitName Family = default,
    RevitName TypeName = default,
    LevelRef LevelName = default,
    PointXYZ? PointOnArcMeters = null,
    EllipseAxis? EllipseMeters = null,
    double? FireRatingHours = null,
    TypeAuthority Authority = TypeAuthority.Stated,
    ISectionDimensions? ISection = null,
    FramingMaterial? Material = null,
    bool RequiresRectangularSection = false,
    StructuralFramingUsage? StructuralUsage = null
) : IFireRatedInstanceCommand, IElementCommand
{
    public string Kind => "member";

    /// <summary>
    /// The anchor is the start point in plan; the Z coordinates and level elevation play no part in
    /// it.
    /// </summary>
    public PointXY? PrimaryAnchor => new(StartXMeters, StartYMeters);

    /// <summary>
    /// The with expression copies every other property, so Z values, the level elevation and the
    /// section data stay as they were; for example, dx = 2 and dy = -1 move a start at (0, 0) to
    /// (2, -1) and an end at (5, 0) to (7, -1).
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) => this with
    {
        StartXMeters = StartXMeters + dxMeters,
        StartYMeters = StartYMeters + dyMeters,
        EndXMeters = EndXMeters + dxMeters,
        EndYMeters = EndYMeters + dyMeters,
        PointOnArcMeters = PointOnArcMeters is { } p
            ? new PointXYZ(p.X + dxMeters, p.Y + dyMeters, p.Z)
            : null,
        EllipseMeters = TranslateEllipse(EllipseMeters, dxMeters, dyMeters)
    };

    /// <summary>
    /// Only the ellipse centre moves in X and Y, the with expression carries the other ellipse
    /// fields over unchanged, and a null ellipse stays null.
    /// </summary>
    internal static EllipseAxis? TranslateEllipse(EllipseAxis? ellipse, double dxMeters, double dyMeters) =>
        ellipse is { } e ? e with { CenterMeters = new PointXYZ(e.CenterMeters.X + dxMeters, e.CenterMeters.Y + dyMeters, e.CenterMeters.Z) } : null;
}

public sealed record CreateToposolidCommand : ILayeredHostCommand, IElementCommand
{
    public TypeAuthority Authority => TypeAuthority.Stated;
    public string SourceName { get; }
    public double LevelElevationMeters { get; }

    public CreateToposolidCommand(
        string sourceName,
        IReadOnlyList<PointXY> boundaryMeters,
        double levelElevationMeters,
        double thicknessMeters,
        IReadOnlyList<MaterialLayerSpec>? layers = null,
        LevelRef levelName = default,
        double baseOffsetMeters = 0.0,
        string hostName = "",
        string siteRole = "",
        IReadOnlyList<PointXYZ>? reliefMeters = null,
        StatedShellCounts statedCore = default,
        RevitName typeName = default)
    {
        this.SourceName = sourceName;
        LevelElevationMeters = levelElevationMeters;
        BoundaryMeters = boundaryMeters;
        ThicknessMeters = thicknessMeters;
        // Empty arrays replace null lists so that Equals, GetHashCode and TranslatedBy can
        // enumerate and count them without null checks.
        Layers = layers ?? Array.Empty<MaterialLayerSpec>();
        LevelName = levelName;
        BaseOffsetMeters = baseOffsetMeters;
        HostName = hostName;
        SiteRole = siteRole;
        ReliefMeters = reliefMeters ?? Array.Empty<PointXYZ>();
        StatedCore = statedCore;
        TypeName = typeName;
    }

    public string Kind => "toposolid";
    public IReadOnlyList<PointXY> BoundaryMeters { get; }
    public double ThicknessMeters { get; }
    public IReadOnlyList<MaterialLayerSpec> Layers { get; }
    public StatedShellCounts StatedCore { get; }
    public RevitName TypeName { get; }
    public LevelRef LevelName { get; }
    public double BaseOffsetMeters { get; }
    public string HostName { get; }
    /// <summary>
    /// An empty host name, the default, means the toposolid is not a subdivision.
    /// </summary>
    public bool IsSubDivision => HostName.Length > 0;
    public string SiteRole { get; }
    public IReadOnlyList<PointXYZ> ReliefMeters { get; }

    /// <summary>
    /// Plain record equality would compare the lists by reference, so this compares the boundary,
    /// layers and relief element by element, in order.
    /// </summary>
    public bool Equals(CreateToposolidCommand? other) =>
        other is not null &&
        SourceName == other.SourceName &&
        LevelElevationMeters.Equals(other.LevelElevationMeters) &&
        LevelName.Equals(other.LevelName) &&
        ThicknessMeters.Equals(other.ThicknessMeters) &&
        BaseOffsetMeters.Equals(other.BaseOffsetMeters) &&
        HostName == other.HostName &&
        SiteRole == other.SiteRole &&
        StatedCore.Equals(other.StatedCore) &&
        TypeName.Equals(other.TypeName) &&
        BoundaryMeters.SequenceEqual(other.BoundaryMeters) &&
        Layers.SequenceEqual(other.Layers) &&
        ReliefMeters.SequenceEqual(other.ReliefMeters);

    /// <summary>
    /// Lists add only their counts to the hash, which keeps it consistent with Equals, since equal
    /// sequences have equal counts; the nested Combine is needed because a single call accepts at
    /// most eight values.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(SourceName, LevelElevationMeters, LevelName, ThicknessMeters, BaseOffsetMeters,
            HostName, SiteRole, HashCode.Combine(TypeName, BoundaryMeters.Count, Layers.Count, ReliefMeters.Count));

    /// <summary>
    /// The first boundary vertex serves as the anchor; an empty boundary yields null.
    /// </summary>
    public PointXY? PrimaryAnchor => BoundaryMeters.Count > 0 ? BoundaryMeters[0] : null;

    public IElementCommand TranslatedBy(double dxMeters, double dyMeters)
    {
        var boundaries = RigidTranslationGeometry.Shift(BoundaryMeters, dxMeters, dyMeters);
        // Relief points move in plan and keep their Z heights.
        var relief = ReliefMeters.Select(p =>
            new PointXYZ(p.X + dxMeters, p.Y + dyMeters, p.Z)).ToList();
        // Every property is get-only, so the copy is built through the constructor, and the layers
        // list object is passed to the copy unchanged.
        return new CreateToposolidCommand(
            SourceName,
            boundaries,
            LevelElevationMeters,
            ThicknessMeters,
            Layers,
            LevelName,
            BaseOffsetMeters,
            HostName,
            SiteRole,
            relief,
            StatedCore,
            TypeName);
    }
}
