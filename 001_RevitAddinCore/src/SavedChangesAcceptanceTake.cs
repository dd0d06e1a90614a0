namespace RevitAddin.Core;

public enum SavedChangesAcceptanceTake
{
    None,
    Refused,
    Accepted,
}
