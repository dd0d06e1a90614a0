namespace RevitAddin.Core;

public enum PlanRangeAwaits
{
    None,
    LevelAbove,
    Below,
    Above = LevelAbove,
    Concrete = None,
}
