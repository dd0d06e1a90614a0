namespace RevitAddin.Core;

/// <summary>
/// The authored inputs of a wall host that a patch may edit in place, as taken from its create
/// command: the location line, thickness, base, layers, stated core and any arc or ellipse.
/// </summary>
public sealed record WallPatchHostFrame(
    double StartXMeters,
    double StartYMeters,
    double EndXMeters,
    double EndYMeters,
    double ThicknessMeters,
    string LocationLineRef,
    bool Flipped,
    double BaseElevationMeters,
    double BaseOffsetMeters,
    EquatableArray<MaterialLayerSpec> Layers = default,
    StatedShellCounts StatedCore = default,
    PointXYZ? PointOnArcMeters = null,
    EllipseAxis? EllipseMeters = null,
    bool IsColumnFace = false)
{
    /// <summary>
    /// How near another wall's axis must come to a host's end point for that end to count as
    /// joined: 1 mm, the cladding surfaces' own tolerance.
    /// </summary>
    public const double EndpointToleranceMeters = 0.001;

    /// <summary>
    /// Every authored input is copied from the create command except IsColumnFace, which keeps its
    /// default of false.
    /// </summary>
    public static WallPatchHostFrame Of(CreateWallCommand host)
    {
        // A null command throws ArgumentNullException instead of producing a frame.
        System.ArgumentNullException.ThrowIfNull(host);
        // Layers, stated core, arc point and ellipse are passed as the command holds them.
        // TranslatedBy later shifts only the planar coordinates and leaves Z, thickness and base
        // untouched.
        return new WallPatchHostFrame(
            host.StartXMeters, host.StartYMeters, host.EndXMeters, host.EndYMeters,
            host.ThicknessMeters, host.LocationLineRef, host.Flipped,
            host.BaseElevationMeters, host.BaseOffsetMeters,
            host.Layers, host.StatedCore, host.PointOnArcMeters, host.EllipseMeters);
    }

    /// The start point of the wall's location line.
    public PointXY Start => new(StartXMeters, StartYMeters);

    /// Moves the location line, the arc point and the ellipse by the same planar offset.
    public WallPatchHostFrame TranslatedBy(double dxMeters, double dyMeters) => this with
    {
        StartXMeters = StartXMeters + dxMeters,
        StartYMeters = StartYMeters + dyMeters,
        EndXMeters = EndXMeters + dxMeters,
        EndYMeters = EndYMeters + dyMeters,
        PointOnArcMeters = PointOnArcMeters is { } point
            ? new PointXYZ(point.X + dxMeters, point.Y + dyMeters, point.Z)
            : null,
        EllipseMeters = CreateMemberCommand.TranslateEllipse(EllipseMeters, dxMeters, dyMeters),
    };
}
