// Stand-in for Revit's API (Autodesk.Revit.DB): a view placed on a sheet (a view is on at most one sheet).
namespace Autodesk.Revit.DB;

public partial class Viewport : Element
{
    protected Viewport() { }

    /// <summary>
    /// Schedules pass this check in the stub, while Revit refuses them here because they go on
    /// sheets through ScheduleSheetInstance.
    /// </summary>
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        => document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view && view is not ViewSheet && !view.IsTemplate
           && (view.ViewType is ViewType.Legend || !document.AllElements.OfType<Viewport>().Any(v => v.ViewId == viewId));

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
        var viewport = document.AddElement(new Viewport(), BuiltInCategory.OST_Viewers);
        viewport.Data["Name"] = "Viewport";
        viewport.Data["SheetId"] = viewSheetId;
        viewport.Data["OwnerViewId"] = viewSheetId;
        viewport.Data["ViewId"] = viewId;
        viewport.Data["Center"] = point;
        return viewport;
    }

    public ElementId SheetId => Get<ElementId>("SheetId") ?? ElementId.InvalidElementId;
    public ElementId ViewId => Get<ElementId>("ViewId") ?? ElementId.InvalidElementId;
    public ViewportRotation Rotation { get => Get<ViewportRotation?>("Rotation") ?? ViewportRotation.None; set => Set("Rotation", value); }
    public XYZ GetBoxCenter() => Get<XYZ>("Center") ?? XYZ.Zero;
    public void SetBoxCenter(XYZ newCenterPoint) => Set("Center", newCenterPoint);

    /// <summary>The viewport's box on the sheet: the view's crop box scaled to paper.</summary>
    public Outline GetBoxOutline()
    {
        var view = (View)Document.GetElement(ViewId)!;
        BoundingBoxXYZ crop = view.CropBox;
        double scale = Math.Max(1, view.Scale);
        XYZ half = new XYZ(Math.Abs(crop.Max.X - crop.Min.X), Math.Abs(crop.Max.Y - crop.Min.Y), 0) / (2 * scale);
        if (Rotation != ViewportRotation.None) half = new XYZ(half.Y, half.X, 0);
        XYZ center = GetBoxCenter();
        return new Outline(center - half, center + half);
    }

    internal override bool DependsOn(ElementId id) => id == SheetId || id == ViewId;
}
