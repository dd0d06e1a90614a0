namespace RevitAddin.Core;

public enum FireRatingState
{
    Absent,
    Cleared,
    Hours,
    Unreadable,
    Missing,
    Readable,
    None,
    NotSpecified,
}
