// Stand-in for Revit's API (Autodesk.Revit.DB): a model line on a sketch plane.
namespace Autodesk.Revit.DB;

public partial class ModelCurve : CurveElement
{
    protected ModelCurve() { }

    internal static ModelCurve Make(Document document, Curve curve, SketchPlane plane)
    {
        var line = document.AddElement(new ModelCurve(), BuiltInCategory.OST_Lines);
        line.Data["Name"] = "Model Lines";
        line.Data[LocationCurve.CurveKey] = curve.Clone();
        line.Data["SketchPlaneId"] = plane.Id;
        return line;
    }
}
