// Stand-in for Revit's API (Autodesk.Revit.UI): an open view window; its zoom is the model rectangle it shows.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIView
{
    private XYZ _min = new(-50, -50, 0);
    private XYZ _max = new(50, 50, 0);

    internal UIView(ElementId viewId) { ViewId = viewId; }

    public ElementId ViewId { get; }

    public IList<XYZ> GetZoomCorners() => new List<XYZ> { _min, _max };

    public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
    {
        _min = new XYZ(Math.Min(viewCorner1.X, viewCorner2.X), Math.Min(viewCorner1.Y, viewCorner2.Y), Math.Min(viewCorner1.Z, viewCorner2.Z));
        _max = new XYZ(Math.Max(viewCorner1.X, viewCorner2.X), Math.Max(viewCorner1.Y, viewCorner2.Y), Math.Max(viewCorner1.Z, viewCorner2.Z));
    }

    public Rectangle GetWindowRectangle() => new(0, 0, 1280, 720);
}
