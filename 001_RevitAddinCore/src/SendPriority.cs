namespace RevitAddin.Core;

public enum SendPriority
{
    Human,
    BestEffort,
}
