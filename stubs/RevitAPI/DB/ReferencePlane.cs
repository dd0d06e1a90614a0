// Stand-in for Revit's API (Autodesk.Revit.DB): a reference plane through a bubble end and a free end,
// extending along a cut vector.
namespace Autodesk.Revit.DB;

public partial class ReferencePlane : DatumPlane
{
    protected ReferencePlane() { }

    internal static ReferencePlane Make(Document document, XYZ bubbleEnd, XYZ freeEnd, XYZ cutVector, View? view)
    {
        XYZ along = freeEnd - bubbleEnd;
        if (along.IsZeroLength() || along.CrossProduct(cutVector).IsZeroLength())
            throw new Autodesk.Revit.Exceptions.ArgumentException("The ends and cut vector do not make a plane.");
        var plane = document.AddElement(new ReferencePlane(), BuiltInCategory.OST_CLines);
        plane.Data["Name"] = string.Empty;
        plane.Data["BubbleEnd"] = bubbleEnd;
        plane.Data["FreeEnd"] = freeEnd;
        plane.Data["Normal"] = along.CrossProduct(cutVector).Normalize();
        if (view is not null) plane.Data["OwnerViewId"] = view.Id;
        return plane;
    }

    public XYZ BubbleEnd => Get<XYZ>("BubbleEnd")!;
    public XYZ FreeEnd => Get<XYZ>("FreeEnd")!;
    public XYZ Direction => (FreeEnd - BubbleEnd).Normalize();
    public XYZ Normal => Get<XYZ>("Normal")!;
    public Plane GetPlane() => Plane.CreateByOriginAndBasis(BubbleEnd, Direction, Normal.CrossProduct(Direction));
    public Reference GetReference() => new(Id, UniqueId, ElementReferenceType.REFERENCE_TYPE_SURFACE);

    public void Flip() => Set("Normal", -Normal);

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        yield return BubbleEnd;
        yield return FreeEnd;
    }

    internal override Curve? ModelCurveOf(View view) => Line.CreateBound(BubbleEnd, FreeEnd);
}
