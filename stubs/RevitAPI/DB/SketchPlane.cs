// Stand-in for Revit's API (Autodesk.Revit.DB): a work plane element.
namespace Autodesk.Revit.DB;

public partial class SketchPlane : Element
{
    protected SketchPlane() { }

    public static SketchPlane Create(Document document, Plane plane)
    {
        var sketchPlane = document.AddElement(new SketchPlane());
        sketchPlane.Data["Name"] = "<not associated>";
        sketchPlane.Data["Origin"] = plane.Origin;
        sketchPlane.Data["XVec"] = plane.XVec;
        sketchPlane.Data["YVec"] = plane.YVec;
        return sketchPlane;
    }

    public static SketchPlane Create(Document document, ElementId levelId)
    {
        if (document.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        SketchPlane plane = Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation)));
        plane.Data["Name"] = level.Name;
        plane.Data["LevelId"] = levelId;
        return plane;
    }

    public Plane GetPlane() => Plane.CreateByOriginAndBasis(Get<XYZ>("Origin") ?? XYZ.Zero, Get<XYZ>("XVec") ?? XYZ.BasisX, Get<XYZ>("YVec") ?? XYZ.BasisY);
}
