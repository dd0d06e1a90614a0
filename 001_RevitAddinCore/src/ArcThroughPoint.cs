namespace RevitAddin.Core;

/// <summary>
/// Native arc behind <see cref="ElementAxis" />, defined by three points. The circular
/// case is a static factory on <see cref="ElementAxis" />; the elliptical sibling
/// is <see cref="HostEllipse" />.
/// </summary>
public sealed record ArcThroughPoint : AxisCurvature
{
    /// <summary>
    /// Nothing is checked here or in ThroughPoint. Only Build drops an arc point near an end or the
    /// chord.
    /// </summary>
    public ArcThroughPoint(PointXYZ PointOnArcFeet) => this.PointOnArcFeet = PointOnArcFeet;

    /// <summary>
    /// A distinct point the Revit arc passes through, in host feet.
    /// </summary>
    public PointXYZ PointOnArcFeet { get; init; }

    public void Deconstruct(out PointXYZ PointOnArcFeet) => PointOnArcFeet = this.PointOnArcFeet;
}
