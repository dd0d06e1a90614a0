// Stand-in for Revit's API (Autodesk.Revit.DB): a foundation under a wall.
namespace Autodesk.Revit.DB;

public partial class WallFoundation : Element
{
    protected WallFoundation() { }

    internal override Type? TypeClass => typeof(WallFoundationType);

    public static WallFoundation Create(Document document, ElementId typeId, ElementId wallId)
    {
        if (document.GetElement(typeId) is not WallFoundationType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a wall foundation type.");
        if (document.GetElement(wallId) is not Wall wall) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a wall.");
        if (document.AllElements.OfType<WallFoundation>().Any(f => f.WallId == wallId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The wall already has a foundation.");
        var foundation = document.AddElement(new WallFoundation(), BuiltInCategory.OST_StructuralFoundation);
        foundation.Data["TypeId"] = type.Id;
        foundation.Data["Name"] = type.Name;
        foundation.Data["HostId"] = wall.Id;
        foundation.Data["LevelId"] = wall.LevelId;
        HostObject.DeclareModelInstanceBasics(foundation);
        return foundation;
    }

    public ElementId WallId => Get<ElementId>("HostId") ?? ElementId.InvalidElementId;

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        if (Document.GetElement(WallId) is not Wall wall || wall.Get<Curve>(LocationCurve.CurveKey) is not { } curve) yield break;
        double width = (Document.GetElement(GetTypeId()) as WallFoundationType)?.LookupParameter("Width")?.AsDouble() ?? 2.0;
        foreach (XYZ p in curve.Tessellate())
        {
            yield return p + new XYZ(width / 2, width / 2, -1);
            yield return p - new XYZ(width / 2, width / 2, 0);
        }
    }
}

public partial class WallFoundationType : ElementType
{
    protected WallFoundationType() { }
}
