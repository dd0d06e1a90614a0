namespace RevitAddin.Core;

public enum SendConclusion
{
    Unknown,
    Refused,
    Lost,
    Delivered,
    Discarded,
    Abandoned,
    Applied,
    Cancelled,
}
