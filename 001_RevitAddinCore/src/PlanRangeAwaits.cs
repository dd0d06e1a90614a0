namespace RevitAddin.Core;

public enum PlanRangeAwaits
{
    None,
    LevelAbove,
    Above,
    Below,
    Concrete,
}
