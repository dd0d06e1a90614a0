namespace RevitAddin.Core;

public enum NativeObjectKind
{
    // The default kind: what the facts do not name (HasNoAuthorableSurface reads it as default).
    Unknown,
    UnlistedFamilyType,
    AutomaticSketchDimension,
    SketchPlane,
    Schedule,
    SystemBrowser,
    ParameterBinding,
    PlanSketch,
    ScheduleField,
    SheetTitle,
    WallOpening,
    SharedParameter,
    Material,
    DisplayBandDefinition,
    HostGraphics,
    TopLevelFamilyType,
    // The element reader's names: a plain Element (no kind of its own), a non-template view of the
    // system-browser type, and a family type its family does not list among its types.
    Element = Unknown,
    Sheet = SystemBrowser,
    NestedFamilyType = UnlistedFamilyType,
}
