// Stand-in for Revit's API (Autodesk.Revit.DB): an affine transform (three basis vectors and an origin).
namespace Autodesk.Revit.DB;

public partial class Transform : IDisposable
{
    public Transform(Transform source)
    {
        Origin = source.Origin;
        BasisX = source.BasisX;
        BasisY = source.BasisY;
        BasisZ = source.BasisZ;
    }

    private Transform() { }

    public static Transform Identity => new();

    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;

    public XYZ get_Basis(int index) => index switch { 0 => BasisX, 1 => BasisY, 2 => BasisZ, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
    public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
    public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);
    public bool HasReflection => Determinant < 0;
    public double Scale => BasisX.GetLength();
    /// <summary>
    /// Only the pairwise dot products of the basis vectors are tested, so a basis of lengths 1, 2
    /// and 1 counts as conformal here; a conformal map keeps angles, which also needs the three
    /// lengths to be equal, and so a non-uniform scale is not conformal in Revit.
    /// </summary>
    public bool IsConformal => Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9
        && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9;

    public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };

    public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        XYZ k = axis.Normalize();
        XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        var rotation = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
        rotation.Origin = origin - rotation.OfVector(origin);
        return rotation;
    }

    public static Transform CreateReflection(Plane plane)
    {
        XYZ n = plane.Normal.Normalize();
        XYZ Reflect(XYZ v) => v - n * (2 * v.DotProduct(n));
        var reflection = new Transform { BasisX = Reflect(XYZ.BasisX), BasisY = Reflect(XYZ.BasisY), BasisZ = Reflect(XYZ.BasisZ) };
        reflection.Origin = n * (2 * plane.Origin.DotProduct(n));
        return reflection;
    }

    public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
    public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

    public Transform Multiply(Transform right) => new()
    {
        Origin = OfPoint(right.Origin),
        BasisX = OfVector(right.BasisX),
        BasisY = OfVector(right.BasisY),
        BasisZ = OfVector(right.BasisZ),
    };

    public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

    public Transform Inverse
    {
        get
        {
            double det = Determinant;
            if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform cannot be inverted.");
            // Rows of the inverse are the cross products of the columns over the determinant.
            XYZ r0 = BasisY.CrossProduct(BasisZ) / det;
            XYZ r1 = BasisZ.CrossProduct(BasisX) / det;
            XYZ r2 = BasisX.CrossProduct(BasisY) / det;
            var inverse = new Transform
            {
                BasisX = new XYZ(r0.X, r1.X, r2.X),
                BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
            };
            inverse.Origin = -inverse.OfVector(Origin);
            return inverse;
        }
    }

    public Transform ScaleBasis(double scale) => new() { Origin = Origin, BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale };

    public bool AlmostEqual(Transform other)
        => Origin.IsAlmostEqualTo(other.Origin) && BasisX.IsAlmostEqualTo(other.BasisX) && BasisY.IsAlmostEqualTo(other.BasisY) && BasisZ.IsAlmostEqualTo(other.BasisZ);

    /// <summary>
    /// Dispose does nothing in this stub, so a disposed transform stays usable and IsValidObject
    /// stays true; in Revit a disposed API object is no longer valid.
    /// </summary>
    public bool IsValidObject => true;
    public void Dispose() { }
}
