// Stand-in for Revit's API (Autodesk.Revit.DB): an element placed with a transform.
namespace Autodesk.Revit.DB;

public partial class Instance : Element
{
    protected Instance() { }

    /// <summary>Placement: origin at the location point, X along the hand, Y along the facing, rotated about Z.</summary>
    public virtual Transform GetTransform()
    {
        var transform = Transform.Identity;
        if (Get<XYZ>(LocationPoint.PointKey) is { } point)
        {
            XYZ hand = Get<XYZ>("HandOrientation") ?? new XYZ(Math.Cos(Get<double>(LocationPoint.RotationKey)), Math.Sin(Get<double>(LocationPoint.RotationKey)), 0);
            transform.Origin = point;
            transform.BasisX = hand;
            transform.BasisY = XYZ.BasisZ.CrossProduct(hand);
            transform.BasisZ = XYZ.BasisZ;
        }
        else if (Get<Curve>(LocationCurve.CurveKey) is { } curve)
        {
            XYZ x = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
            transform.Origin = curve.GetEndPoint(0);
            transform.BasisX = x;
            XYZ y = XYZ.BasisZ.CrossProduct(x);
            transform.BasisY = y.IsZeroLength() ? XYZ.BasisY : y.Normalize();
            transform.BasisZ = transform.BasisX.CrossProduct(transform.BasisY);
        }
        return transform;
    }

    public Transform GetTotalTransform() => GetTransform();
}
