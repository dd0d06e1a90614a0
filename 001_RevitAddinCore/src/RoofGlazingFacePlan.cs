namespace RevitAddin.Core;

/// <summary>The native face and each dimensional cut the v1 add may bind.</summary>
public sealed record RoofGlazingFacePlan(
    int? EdgeIndex,                 // null is the no-edge footprint face
    PointXYZ OriginMeters, PointXYZ UAxis, PointXYZ VAxis, PointXYZ Normal,
    EquatableArray<PointXYZ> BoundaryMeters,
    EquatableArray<PointXYZ> UAnchorsMeters, EquatableArray<PointXYZ> VAnchorsMeters,
    bool HasGridOverride,
    /// <summary>Expected final witness for proven Rows; null leaves that family uncounted.</summary>
    int? MullionCount = null,
    /// <summary>Expected final witness for proven Columns; null leaves that family uncounted.</summary>
    int? PanelCount = null,
    /// <summary>The sizing Revit reported for one final Rows member on this exact face.</summary>
    double? ExpectedMullionVolumeM3 = null,
    /// <summary>The sizing Revit reported for one final Columns member on this exact face.</summary>
    double? ExpectedPanelVolumeM3 = null)
{
    // A volume with no expectation is not checked. Otherwise the expected and the
    // observed volume must both be finite and non-negative - non-physical numbers
    // cannot prove anything - and agree within a small relative tolerance.
    public bool PhysicalVolumesHold(
        double? mullionsM3, double? panelsM3) =>
        VolumeHolds(ExpectedMullionVolumeM3, mullionsM3) &&
        VolumeHolds(ExpectedPanelVolumeM3, panelsM3);

    /// <summary>
    /// NaN and infinities fail, and so does a missing observation when a volume is expected.
    /// Example: 2.0 against 2.0000001 m³ allows about 2e-7, so the 1e-7 gap holds. The 1e-9 floor
    /// lets near-zero volumes match.
    /// </summary>
    private static bool VolumeHolds(double? expected, double? observed) =>
        expected is null ||
        (expected is >= 0 and var quantity && double.IsFinite(quantity) &&
            observed is >= 0 and var actual && double.IsFinite(actual) &&
            Math.Abs(quantity - actual) <=
                Math.Max(1e-9, 1e-7 * Math.Max(quantity, actual)));

    // An axis-aligned roof translation leaves the native planar coordinates as they
    // are; the face is the same plane with its driving geometry moved along for the
    // ride. UAxis and VAxis name metric directions rather than indexes of a shared
    // array, so nothing here can desynchronize, and Local carries the shift to the
    // same native point afterwards because it differences points that moved equally.
    public RoofGlazingFacePlan TranslatedBy(double dx, double dy) => this with
    {
        OriginMeters = Shift(OriginMeters, dx, dy),
        BoundaryMeters = new EquatableArray<PointXYZ>(
            BoundaryMeters.Select(point => Shift(point, dx, dy)).ToArray()),
        UAnchorsMeters = new EquatableArray<PointXYZ>(
            UAnchorsMeters.Select(point => Shift(point, dx, dy)).ToArray()),
        VAnchorsMeters = new EquatableArray<PointXYZ>(
            VAnchorsMeters.Select(point => Shift(point, dx, dy)).ToArray()),
    };

    /// <summary>
    /// Example: with origin (1,0,0), UAxis (1,0,0) and VAxis (0,1,0), the point (3,2,5) maps to
    /// (2,2). Any offset along Normal is dropped.
    /// </summary>
    public PointXY Local(PointXYZ meters) =>
        new(Dot(Delta(meters), UAxis), Dot(Delta(meters), VAxis));

    // True when there are at least three points and every one of them lies on this
    // face's plane, within a tenth of a millimetre.
    public bool ContainsPlane(IReadOnlyList<PointXYZ> points) =>
        points.Count >= 3 &&
            points.All(point => Math.Abs(Dot(Delta(point), Normal)) < 0.0001);

    /// <summary>
    /// Offset from the face origin, used for both the plane test and the local coordinates.
    /// </summary>
    private PointXYZ Delta(PointXYZ point) => new(
        point.X - OriginMeters.X, point.Y - OriginMeters.Y, point.Z - OriginMeters.Z);

    private static double Dot(PointXYZ a, PointXYZ b) =>
        a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Only X and Y move. Z is kept, so the shift stays horizontal and Normal, UAxis and VAxis stay
    /// valid unchanged.
    /// </summary>
    private static PointXYZ Shift(PointXYZ point, double dx, double dy) =>
        new(point.X + dx, point.Y + dy, point.Z);
}
