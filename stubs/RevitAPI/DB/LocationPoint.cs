// Stand-in for Revit's API (Autodesk.Revit.DB): the location of an element at a point, with a rotation about Z.
namespace Autodesk.Revit.DB;

public partial class LocationPoint : Location
{
    internal const string PointKey = "LocationPoint";
    internal const string RotationKey = "Rotation";

    internal LocationPoint(Element element) : base(element) { }

    public XYZ Point
    {
        get => Element.Get<XYZ>(PointKey)!;
        set => Element.Set(PointKey, value);
    }

    public double Rotation => Element.Get<double>(RotationKey);

    public override bool Move(XYZ translation)
    {
        Point = Point + translation;
        return true;
    }

    public override bool Rotate(Line axis, double angle)
    {
        Transform rotation = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
        Point = rotation.OfPoint(Point);
        double turned = Rotation + (axis.Direction.Z >= 0 ? angle : -angle);
        turned %= 2 * Math.PI;
        if (turned < 0) turned += 2 * Math.PI;
        Element.Set(RotationKey, turned);
        if (Element.Data.ContainsKey("HandOrientation"))
        {
            Element.Set("HandOrientation", rotation.OfVector(Element.Get<XYZ>("HandOrientation")!));
            Element.Set("FacingOrientation", rotation.OfVector(Element.Get<XYZ>("FacingOrientation")!));
        }
        return true;
    }
}
