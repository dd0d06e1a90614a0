/*
 * Holds a bounded ellipse in host feet as a centre, two radii paired with two directions, and
 * start and end parameters. The derived semi-axes, major direction and plane normal are what
 * ElementAxis.SameEllipse compares, so neither radius order nor direction order has to match
 * between two shapes.
 */
namespace RevitAddin.Core;

/// <summary>
/// Bounded host-frame conic carried by <see cref="ElementAxis" />. Either radius
/// may be the longer semi-axis. Partial arcs retain their start/end parameters.
/// </summary>
public sealed record HostEllipse : AxisCurvature
{
    public HostEllipse(PointXYZ CenterFeet, double RadiusXFeet, double RadiusYFeet,
        PointXYZ XDirection, PointXYZ YDirection, double StartParameter, double EndParameter)
    {
        this.CenterFeet = CenterFeet;
        this.RadiusXFeet = RadiusXFeet;
        this.RadiusYFeet = RadiusYFeet;
        this.XDirection = XDirection;
        this.YDirection = YDirection;
        this.StartParameter = StartParameter;
        this.EndParameter = EndParameter;
    }

    public PointXYZ CenterFeet { get; init; }
    public double RadiusXFeet { get; init; }
    public double RadiusYFeet { get; init; }
    public PointXYZ XDirection { get; init; }
    public PointXYZ YDirection { get; init; }
    public double StartParameter { get; init; }
    public double EndParameter { get; init; }

    /// <summary>
    /// With RadiusXFeet 2 and RadiusYFeet 3, SemiMajorFeet is 3 and SemiMinorFeet is 2.
    /// </summary>
    public double SemiMajorFeet => Math.Max(RadiusXFeet, RadiusYFeet);
    public double SemiMinorFeet => Math.Min(RadiusXFeet, RadiusYFeet);

    /// <summary>
    /// Ties pick XDirection; with radii 2 and 3 the result is YDirection.
    /// </summary>
    public PointXYZ MajorDirection => RadiusXFeet >= RadiusYFeet ? XDirection : YDirection;

    /// <summary>
    /// Not normalized here, and swapping the directions flips its sign; IsParallel normalizes and
    /// accepts either sense.
    /// </summary>
    public PointXYZ PlaneNormal => Vec.Cross(XDirection, YDirection);

    public void Deconstruct(out PointXYZ CenterFeet, out double RadiusXFeet, out double RadiusYFeet,
        out PointXYZ XDirection, out PointXYZ YDirection, out double StartParameter, out double EndParameter)
    {
        CenterFeet = this.CenterFeet;
        RadiusXFeet = this.RadiusXFeet;
        RadiusYFeet = this.RadiusYFeet;
        XDirection = this.XDirection;
        YDirection = this.YDirection;
        StartParameter = this.StartParameter;
        EndParameter = this.EndParameter;
    }
}
