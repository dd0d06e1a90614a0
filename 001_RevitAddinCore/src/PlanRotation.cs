namespace RevitAddin.Core;

/// <summary>
/// The one reading of element rotation: <c>RevitLocation.Rotate</c>
/// turns an element counterclockwise, and Revit's
/// <c>FamilyInstance.FacingOrientation</c> is therefore
/// <c>(−sin θ, cos θ, 0)</c> — facing +X spins to <c>−90°</c>. Importer
/// and detector both use this; a second reading is how rotation drift
/// gets in.
/// </summary>
public static class PlanRotation
{
    /// <summary>
    /// Below this a fold is read as exactly an edge or exactly zero, so near-equal angles compare
    /// equal after folding.
    /// </summary>
    private const double SnapRadians = 1e-9;
    /// <summary>
    /// A facing with less horizontal length than this points straight up or down and gives no
    /// usable atan2.
    /// </summary>
    private const double MinimumPlanFacing = 1e-9;

    /// <summary>
    /// The plan angle of an element's facing direction — the inverse of
    /// <c>RevitLocation.Rotate</c>, so applying the result reproduces the
    /// facing exactly. Null for a vertical facing direction: such an
    /// element has no plan angle at all.
    /// </summary>
    public static double? FromFacing(double facingX, double facingY)
    {
        if (Math.Sqrt((facingX * facingX) + (facingY * facingY)) <= MinimumPlanFacing)
        {
            return null;
        }

        // The facing (−sin θ, cos θ) has atan2 equal to θ + 90°, hence the quarter taken off. For
        // example, facing +X (1, 0) gives 0 − 90° = −90°, and facing +Y gives 0°.
        return Canonical(Math.Atan2(facingY, facingX) - (Math.PI / 2d));
    }

    /// <summary>
    /// The plan angle from an element's facing, or, where the facing is
    /// vertical, from its horizontal hand axis turned by the facing's
    /// sign. Null when neither gives a plan angle.
    /// </summary>
    public static double? FromFacingOrHand(double facingX, double facingY, double facingZ, double handX, double handY)
        => FromFacing(facingX, facingY) is { } swung
            ? swung
            : Math.Abs(facingZ) > 1e-9
                ? FromFacing(handY * Math.Sign(facingZ), -handX * Math.Sign(facingZ))
                : null;

    /// <summary>
    /// The signed angle from <paramref name="liveRadians"/> round to
    /// <paramref name="targetRadians"/>, folded against either face of the
    /// +-PI corner: turning a quarter from 180° is −90°, not +270°.
    /// </summary>
    public static double Delta(double targetRadians, double liveRadians) => Canonical(targetRadians - liveRadians);

    /// <summary>
    /// <paramref name="radians"/> folded into (-PI, PI], its corner read
    /// as one edge. <c>IEEERemainder</c> writes the corner as the edge
    /// the value is nearest, so a value within a hair of either edge is
    /// snapped to +PI, and one within a hair of zero to zero.
    /// </summary>
    public static double Canonical(double radians)
    {
        // The remainder lands in [−PI, PI], so both −PI and +PI can come back for the same turn.
        var folded = Math.IEEERemainder(radians, 2d * Math.PI);
        // Both edges collapse to +PI, keeping the result in (−PI, PI] and giving one value per
        // angle.
        if (Math.PI - Math.Abs(folded) <= SnapRadians)
        {
            folded = Math.PI;
        }

        return Math.Abs(folded) <= SnapRadians ? 0d : folded;
    }
}

/// <summary>
/// Translation's one reading, shared with rotation rather than given a
/// namespace of its own: element placement is a rigid transform, and the
/// detector folds one element's recurring translation the way it folds
/// the recurring turn.
/// </summary>
public static class PlanTranslation
{
    /// <summary>
    /// The translation from <paramref name="live"/> to
    /// <paramref name="target"/>. Null while either is unknown.
    /// </summary>
    public static PointXY? Delta(PointXY? live, PointXY? target)
        => live is { } from && target is { } to ? new PointXY(to.X - from.X, to.Y - from.Y) : null;

    /// <summary>
    /// Whether <paramref name="delta"/> is zero on both axes within a
    /// micrometer.
    /// </summary>
    public static bool IsZero(PointXY delta) => Math.Abs(delta.X) <= 1e-6 && Math.Abs(delta.Y) <= 1e-6;

    /// <summary>
    /// Whether the element moved away from <paramref name="prior"/> and
    /// still sits away from <paramref name="target"/>: a human edit the
    /// target has not taken up.
    /// </summary>
    public static bool HasUnabsorbedHumanChange(PointXY? live, PointXY? prior, PointXY? target)
        => Delta(live, prior) is { } edit
            && !IsZero(edit)
            && Delta(live, target) is { } remaining
            && !IsZero(remaining);

    /// <summary>
    /// The anchor an element's live outline implies: a window well's
    /// lower-left corner, and for a floor, ceiling, roof or grid the
    /// prior anchor moved as far as the outline's bounding-box center
    /// moved. Null for an empty outline, a kind without a boundary, or a
    /// prior command without an anchor.
    /// </summary>
    public static PointXY? BoundaryAnchor(IReadOnlyList<PointXY> live, IElementCommand prior)
    {
        if (live.Count == 0)
        {
            return null;
        }

        // A window well takes its anchor straight from the live outline and is not shifted from
        // the prior anchor.
        if (prior is CreateWindowWellCommand)
        {
            return new PointXY(live.Min(point => point.X), live.Min(point => point.Y));
        }

        // A grid's two endpoints stand in for its outline, so its center is the midpoint of the
        // line.
        IReadOnlyList<PointXY>? boundary = prior switch
        {
            CreateFloorCommand floor => floor.BoundaryMeters,
            CreateCeilingCommand ceiling => ceiling.BoundaryMeters,
            CreateRoofCommand roof => roof.BoundaryMeters,
            CreateGridCommand grid => [new PointXY(grid.StartXMeters, grid.StartYMeters), new PointXY(grid.EndXMeters, grid.EndYMeters)],
            _ => null,
        };

        // An empty design boundary would make Center throw on Min.
        if (boundary is not { Count: > 0 } || prior.PrimaryAnchor is not { } anchor)
        {
            return null;
        }

        var designCenter = Center(boundary);
        var liveCenter = Center(live);
        // The prior anchor moves by the change in center. With anchor (2, 3), design center (5, 5)
        // and live center (6, 4), the result is (3, 2).
        return new PointXY(anchor.X + liveCenter.X - designCenter.X, anchor.Y + liveCenter.Y - designCenter.Y);
    }

    /// <summary>
    /// This is the bounding-box center, not the vertex average, so extra points along an edge do
    /// not move it. It throws on an empty list, which the callers rule out.
    /// </summary>
    private static PointXY Center(IReadOnlyList<PointXY> points)
        => new(
            (points.Min(point => point.X) + points.Max(point => point.X)) / 2d,
            (points.Min(point => point.Y) + points.Max(point => point.Y)) / 2d);
}
