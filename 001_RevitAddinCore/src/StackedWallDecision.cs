namespace RevitAddin.Core;

public enum StackedWallDecision
{
    Diverge,
    Place,
}
