// Stand-in for Revit's API (Autodesk.Revit.DB): an opening cut in a wall (rectangle between two
// corners) or in a floor, roof or ceiling (a profile).
namespace Autodesk.Revit.DB;

public partial class Opening : Element
{
    protected Opening() { }

    internal static Opening InWall(Document document, Wall wall, XYZ startPoint, XYZ endPoint)
    {
        // Both kinds of opening are filed under the generic model category in this stub. Revit
        // puts openings in their own opening categories instead.
        var opening = document.AddElement(new Opening(), BuiltInCategory.OST_GenericModel);
        opening.Data["Category"] = (long)BuiltInCategory.OST_GenericModel;
        opening.Data["Name"] = "Rectangular Straight Wall Opening";
        opening.Data["HostId"] = wall.Id;
        opening.Data["LevelId"] = wall.LevelId;
        opening.Data["IsRect"] = true;
        opening.Data["Rect"] = new[] { new XYZ(Math.Min(startPoint.X, endPoint.X), Math.Min(startPoint.Y, endPoint.Y), Math.Min(startPoint.Z, endPoint.Z)),
            new XYZ(Math.Max(startPoint.X, endPoint.X), Math.Max(startPoint.Y, endPoint.Y), Math.Max(startPoint.Z, endPoint.Z)) };
        if (wall.Get<Curve>(LocationCurve.CurveKey) is Line line)
        {
            // The stored corners keep their order along the wall.
            double a = (startPoint - line.Origin).DotProduct(line.Direction), b = (endPoint - line.Origin).DotProduct(line.Direction);
            XYZ low = a <= b ? startPoint : endPoint, high = a <= b ? endPoint : startPoint;
            opening.Data["Rect"] = new[] { new XYZ(low.X, low.Y, Math.Min(startPoint.Z, endPoint.Z)), new XYZ(high.X, high.Y, Math.Max(startPoint.Z, endPoint.Z)) };
        }
        return opening;
    }

    internal static Opening InHost(Document document, Element host, CurveArray profile)
    {
        var opening = document.AddElement(new Opening(), BuiltInCategory.OST_GenericModel);
        opening.Data["Name"] = "Opening Cut";
        opening.Data["HostId"] = host.Id;
        opening.Data["LevelId"] = host.LevelId;
        opening.Data["IsRect"] = false;
        opening.Data["Boundary"] = new LoopValue(profile.Select(c => c.Clone()).ToArray());
        return opening;
    }

    public Element? Host => Document.GetElement(Get<ElementId>("HostId") ?? ElementId.InvalidElementId);
    public bool IsRectBoundary => Get<bool>("IsRect");
    public bool IsTransformable => !IsRectBoundary;

    public IList<XYZ> BoundaryRect
        => IsRectBoundary ? (Get<XYZ[]>("Rect") ?? Array.Empty<XYZ>()).ToList()
            : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The opening is not a rectangle.");

    public CurveArray BoundaryCurves
    {
        get
        {
            if (IsRectBoundary) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The opening is a rectangle.");
            var curves = new CurveArray();
            foreach (Curve c in Get<LoopValue>("Boundary")?.Curves ?? Array.Empty<Curve>()) curves.Append(c.Clone());
            return curves;
        }
    }

    internal override IEnumerable<XYZ> ExtentPoints()
        => IsRectBoundary ? BoundaryRect : (Get<LoopValue>("Boundary")?.Curves ?? Array.Empty<Curve>()).SelectMany(c => c.Tessellate());
}
