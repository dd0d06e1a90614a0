namespace RevitAddin.Core;

public enum NativeObjectKind
{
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
    Element,
    Sheet,
    SharedParameter,
    Material,
    DisplayBandDefinition,
    HostGraphics,
    NestedFamilyType,
    TopLevelFamilyType,
    Unknown,
}
