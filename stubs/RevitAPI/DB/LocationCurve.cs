// Stand-in for Revit's API (Autodesk.Revit.DB): the location of an element along a curve (walls, beams, grids...).
namespace Autodesk.Revit.DB;

public partial class LocationCurve : Location
{
    /// <summary>
    /// Revit reports the elements actually joined at an end, but this stub matches any other
    /// element of exactly the same class whose bound location curve ends within 1e-6 of that end,
    /// whether or not the two are joined.
    /// </summary>
    internal const string CurveKey = "LocationCurve";

    internal LocationCurve(Element element) : base(element) { }

    public Curve Curve
    {
        get => Element.Get<Curve>(CurveKey)!.Clone();
        set
        {
            if (value is null || !value.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("A location curve must be a bound curve.");
            Element.SetLocationCurve(value);
        }
    }

    public override bool Move(XYZ translation)
    {
        Curve = Curve.CreateTransformed(Transform.CreateTranslation(translation));
        return true;
    }

    public override bool Rotate(Line axis, double angle)
    {
        Curve = Curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        return true;
    }

    /// <summary>The elements joined at an end (0 or 1): those whose location curve ends at the same point.</summary>
    public ElementArray get_ElementsAtJoin(int end)
    {
        var joined = new ElementArray();
        if (Element.Get<bool>("JoinDisallowed" + end)) return joined;
        XYZ point = Curve.GetEndPoint(end);
        foreach (Element other in Element.Document.AllElements)
        {
            if (ReferenceEquals(other, Element) || other.GetType() != Element.GetType()) continue;
            if (other.Get<Curve>(CurveKey) is not { IsBound: true } curve) continue;
            if (curve.GetEndPoint(0).IsAlmostEqualTo(point, 1e-6) || curve.GetEndPoint(1).IsAlmostEqualTo(point, 1e-6)) joined.Append(other);
        }
        return joined;
    }

    public JoinType get_JoinType(int end) => (JoinType)Element.Get<int>("JoinType" + end);
    public void set_JoinType(int end, JoinType joinType) => Element.Set("JoinType" + end, (int)joinType);
}
