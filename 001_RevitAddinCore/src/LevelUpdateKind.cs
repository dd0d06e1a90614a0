/*
 * Level update kinds; Shift, SetName and SetIsBuildingStory alias Elevation, Rename and
 * SetBuildingStory.
 */
namespace RevitAddin.Core;

public enum LevelUpdateKind
{
    ReElevate,
    Rename,
    SetBuildingStory,
    SingleElevation,
    Elevation,
    Shift = Elevation,
    SetName = Rename,
    SetIsBuildingStory = SetBuildingStory,
}
