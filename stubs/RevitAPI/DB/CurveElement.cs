// Stand-in for Revit's API (Autodesk.Revit.DB): an element that is a curve (model line, grid line...).
namespace Autodesk.Revit.DB;

public partial class CurveElement : Element
{
    protected CurveElement() { }

    public Curve GeometryCurve
    {
        get
        {
            // As in Revit, the element's curve refers back to the element.
            Curve curve = Get<Curve>(LocationCurve.CurveKey)!.Clone();
            curve.Reference = new Reference(this);
            return curve;
        }
        set => SetGeometryCurve(value, true);
    }

    /// <summary>
    /// The overrideJoins argument is ignored here; in Revit it decides whether joins with
    /// neighbouring elements are broken.
    /// </summary>
    public void SetGeometryCurve(Curve curve, bool overrideJoins)
    {
        if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
        Set(LocationCurve.CurveKey, curve.Clone());
    }

    public SketchPlane? SketchPlane
    {
        get => Document.GetElement(Get<ElementId>("SketchPlaneId") ?? ElementId.InvalidElementId) as SketchPlane;
        set => Set("SketchPlaneId", value?.Id ?? ElementId.InvalidElementId);
    }

    public Element? LineStyle
    {
        get => Document.GetElement(Get<ElementId>("LineStyleId") ?? ElementId.InvalidElementId);
        set => Set("LineStyleId", value?.Id ?? ElementId.InvalidElementId);
    }

    public bool IsReferenceLine { get => Get<bool>("IsReferenceLine"); set => Set("IsReferenceLine", value); }
    public bool SupportsTangentLocks() => GeometryCurve is Arc;

    internal override IEnumerable<XYZ> ExtentPoints() => GeometryCurve.Tessellate();
}
