// Stand-in for Revit's API (Autodesk.Revit.UI): a view window open in the user interface.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIView
{
    private readonly Document _document;

    internal UIView(Document document, ElementId viewId)
    {
        _document = document;
        ViewId = viewId;
    }

    public ElementId ViewId { get; }
    public bool IsValidObject => _document.OpenViewIds.Contains(ViewId);

    /// <summary>Closes the window; the last open window of a document cannot be closed.</summary>
    public bool Close()
    {
        if (_document.OpenViewIds.Count <= 1) return false;
        _document.OpenViewIds.Remove(ViewId);
        if (_document.ActiveViewId == ViewId) _document.ActiveViewId = _document.OpenViewIds[0];
        return true;
    }

    public IList<XYZ> GetZoomCorners()
    {
        View view = (View)_document.GetElement(ViewId)!;
        BoundingBoxXYZ box = view.CropBox;
        return new List<XYZ> { box.Transform.OfPoint(box.Min), box.Transform.OfPoint(box.Max) };
    }

    public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { }
    public void ZoomToFit() { }
}
