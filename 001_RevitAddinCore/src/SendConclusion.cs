namespace RevitAddin.Core;

// Applied comes first: the code reads a default conclusion as the service having applied the post.
public enum SendConclusion
{
    Applied,
    Unknown,
    Refused,
    Lost,
    Delivered,
    Cancelled,
    Discarded = Cancelled,
    Abandoned = Cancelled,
}
