// Stand-in for Revit's API (Autodesk.Revit.DB): the survey point and project base point, read from the document's
// active project location (shared coordinates). The stand-in computes them on request.
namespace Autodesk.Revit.DB;

public partial class BasePoint : Element
{
    protected BasePoint() { }

    public bool IsShared => Get<bool>("IsShared");

    /// <summary>The point's place in the project's internal coordinates.</summary>
    public XYZ Position => Get<XYZ>("Position") ?? XYZ.Zero;

    /// <summary>The point's place in shared coordinates.</summary>
    public XYZ SharedPosition => Get<XYZ>("SharedPosition") ?? XYZ.Zero;

    /// <summary>The survey point: where shared coordinates have their origin.</summary>
    public static BasePoint GetSurveyPoint(Document document)
    {
        var origin = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        double cos = Math.Cos(-origin.Angle), sin = Math.Sin(-origin.Angle);
        // The internal point whose shared position is (0, 0, 0).
        var position = new XYZ(-(origin.EastWest * cos - origin.NorthSouth * sin), -(origin.EastWest * sin + origin.NorthSouth * cos), -origin.Elevation);
        return Make(document, true, position, XYZ.Zero, origin.Angle);
    }

    /// <summary>The project base point: the internal origin and its shared position.</summary>
    public static BasePoint GetProjectBasePoint(Document document)
    {
        var origin = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        return Make(document, false, XYZ.Zero, new XYZ(origin.EastWest, origin.NorthSouth, origin.Elevation), origin.Angle);
    }

    private static BasePoint Make(Document document, bool shared, XYZ position, XYZ sharedPosition, double angle)
    {
        var point = new BasePoint { Document = document };
        point.Data["IsShared"] = shared;
        point.Data["Position"] = position;
        point.Data["SharedPosition"] = sharedPosition;
        point.DeclareParameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM, StorageType.Double, angle, readOnly: true);
        return point;
    }
}
