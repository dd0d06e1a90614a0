// Stand-in for Revit's API (Autodesk.Revit.DB): the sun settings of a view: study kind and times, sun position
// and ground plane, kept as element state.
namespace Autodesk.Revit.DB;

public partial class SunAndShadowSettings : Element
{
    protected SunAndShadowSettings() { }

    public SunAndShadowType SunAndShadowType { get => (SunAndShadowType)(Get<int?>("SunAndShadowType") ?? 0); set => Set("SunAndShadowType", (int)value); }
    public DateTime StartDateAndTime { get => Get<DateTime?>("StartDateAndTime") ?? new DateTime(2000, 6, 21, 12, 0, 0); set => Set("StartDateAndTime", value); }
    public DateTime EndDateAndTime { get => Get<DateTime?>("EndDateAndTime") ?? StartDateAndTime; set => Set("EndDateAndTime", value); }
    public SunStudyTimeInterval TimeInterval { get => (SunStudyTimeInterval)(Get<int?>("TimeInterval") ?? (int)SunStudyTimeInterval.Hour); set => Set("TimeInterval", (int)value); }
    public int ActiveFrame { get => Get<int?>("ActiveFrame") ?? 1; set => Set("ActiveFrame", value); }
    public bool SunriseToSunset { get => Get<bool>("SunriseToSunset"); set => Set("SunriseToSunset", value); }
    public bool UsesDST { get => Get<bool>("UsesDST"); set => Set("UsesDST", value); }
    public bool RelativeToView { get => Get<bool>("RelativeToView"); set => Set("RelativeToView", value); }
    public double Altitude { get => Get<double?>("Altitude") ?? Math.PI / 4; set => Set("Altitude", value); }
    public double Azimuth { get => Get<double?>("Azimuth") ?? Math.PI * 5 / 4; set => Set("Azimuth", value); }
    public bool UsesGroundPlane { get => Get<bool>("UsesGroundPlane"); set => Set("UsesGroundPlane", value); }
    public bool SharesSettings { get => Get<bool>("SharesSettings"); set => Set("SharesSettings", value); }
    public ElementId GroundPlaneLevelId { get => Get<ElementId>("GroundPlaneLevelId") ?? ElementId.InvalidElementId; set => Set("GroundPlaneLevelId", value); }
}
