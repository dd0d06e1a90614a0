namespace RevitAddin.Core;

public enum LevelUpdateKind
{
    ReElevate,
    Rename,
    SetBuildingStory,
    SingleElevation,
    Elevation,
    Shift,
    SetName,
    SetIsBuildingStory,
}
