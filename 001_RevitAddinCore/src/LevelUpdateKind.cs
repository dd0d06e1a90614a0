namespace RevitAddin.Core;

public enum LevelUpdateKind
{
    ReElevate,
    Rename,
    SetBuildingStory,
}
