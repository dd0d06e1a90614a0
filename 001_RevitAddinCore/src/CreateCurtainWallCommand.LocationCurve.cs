namespace RevitAddin.Core;

public sealed partial record CreateCurtainWallCommand
{
    /// <summary>Whether the host's location curve is an arc (a point on it is given) or an ellipse.</summary>
    public bool LocationCurveIsCurved => PointOnArcMeters is not null || EllipseMeters is not null;
}
