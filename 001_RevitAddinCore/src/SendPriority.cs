namespace RevitAddin.Core;

public enum SendPriority
{
    Human,
    BestEffort,
    Lo,
    Progress,
    Control,
}
