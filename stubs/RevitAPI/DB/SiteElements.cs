// Stand-in for Revit's API (Autodesk.Revit.DB): the project base point and survey point, sun and shadow
// settings, railing paths, topography surfaces, extrusion roofs and link types.
namespace Autodesk.Revit.DB;

public partial class BasePoint : Element
{
    protected BasePoint() { }

    internal static BasePoint Make(Document document, bool survey)
    {
        var point = document.AddElement(new BasePoint(), BuiltInCategory.OST_GenericModel);
        // The stub leaves base points with no category entry, where Revit puts them in the Project
        // Base Point or Survey Point category.
        point.Data.Remove("Category");
        point.Data["Name"] = survey ? "Survey Point" : "Project Base Point";
        point.Data["IsShared"] = survey;
        point.Data[LocationPoint.PointKey] = XYZ.Zero;
        return point;
    }

    public static BasePoint GetProjectBasePoint(Document document) => document.AllElements.OfType<BasePoint>().First(p => !p.IsShared);
    public static BasePoint GetSurveyPoint(Document document) => document.AllElements.OfType<BasePoint>().First(p => p.IsShared);

    public bool IsShared => Get<bool>("IsShared");
    public bool Clipped { get => Get<bool>("Clipped"); set => Set("Clipped", value); }
    public XYZ Position => Get<XYZ>(LocationPoint.PointKey) ?? XYZ.Zero;
    public XYZ SharedPosition => Document.ActiveProjectLocation.GetProjectPosition(Position) is var p ? new XYZ(p.EastWest, p.NorthSouth, p.Elevation) : XYZ.Zero;
}

public partial class SunAndShadowSettings : Element
{
    protected SunAndShadowSettings() { }

    internal static SunAndShadowSettings Make(Document document)
    {
        var sun = document.AddElement(new SunAndShadowSettings());
        sun.Data["Name"] = "Sun Settings";
        sun.Data["Start"] = new DateTime(2026, 6, 21, 12, 0, 0, DateTimeKind.Local);
        sun.Data["End"] = new DateTime(2026, 6, 21, 12, 0, 0, DateTimeKind.Local);
        return sun;
    }

    public SunAndShadowType SunAndShadowType { get => Get<SunAndShadowType?>("Type") ?? SunAndShadowType.StillImage; set => Set("Type", value); }
    public DateTime StartDateAndTime { get => Get<DateTime?>("Start") ?? DateTime.MinValue; set => Set("Start", value); }
    public DateTime EndDateAndTime { get => Get<DateTime?>("End") ?? DateTime.MinValue; set => Set("End", value); }
    public SunStudyTimeInterval TimeInterval { get => Get<SunStudyTimeInterval?>("Interval") ?? SunStudyTimeInterval.Hour; set => Set("Interval", value); }
    public int ActiveFrame { get => Get<int?>("Frame") ?? 1; set => Set("Frame", value); }
    public bool SunriseToSunset { get => Get<bool>("SunriseToSunset"); set => Set("SunriseToSunset", value); }
    public bool UsesDST { get => Get<bool>("DST"); set => Set("DST", value); }
    public bool RelativeToView { get => Get<bool>("Relative"); set => Set("Relative", value); }
    public double Altitude { get => Get<double?>("Altitude") ?? Math.PI / 4; set => Set("Altitude", value); }
    public double Azimuth { get => Get<double?>("Azimuth") ?? Math.PI * 3 / 4; set => Set("Azimuth", value); }
    public bool UsesGroundPlane { get => Get<bool>("GroundPlane"); set => Set("GroundPlane", value); }
    public bool SharesSettings => OwnerViewId == ElementId.InvalidElementId;
    public ElementId GroundPlaneLevelId { get => Get<ElementId>("GroundLevel") ?? ElementId.InvalidElementId; set => Set("GroundLevel", value); }
}

public partial class Path3d : Element
{
    protected Path3d() { }
    public int NumCurveLoops => AllCurveLoops.Size;
    public CurveArrArray AllCurveLoops
    {
        get
        {
            var loops = new CurveArrArray();
            foreach (var loop in Get<LoopValue[]>("Loops") ?? Array.Empty<LoopValue>())
            {
                var curves = new CurveArray();
                foreach (var curve in loop.Curves) curves.Append(curve.Clone());
                loops.Append(curves);
            }
            return loops;
        }
    }
}

public partial class TopographySurface : Element
{
    protected TopographySurface() { }
}

public partial class ExtrusionRoof : RoofBase
{
    protected ExtrusionRoof() { }
}

public partial class RevitLinkType : ElementType
{
    protected RevitLinkType() { }
    /// <summary>
    /// Always false in this stub; Revit reports true for a link type loaded as a link nested inside
    /// another linked model.
    /// </summary>
    public bool IsNestedLink => false;
}
