namespace RevitAddin.Core;

public enum PlanRangeAwaits
{
    None,
    LevelAbove,
}
