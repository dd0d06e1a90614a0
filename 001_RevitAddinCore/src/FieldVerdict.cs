namespace RevitAddin.Core;

public enum FieldVerdict
{
    KeepPersons,
    Converged,
    Write,
    WriteOverUnread,
    KeepUnreadable,
    Indeterminate,
    Destructive,
    HostBeats,
    HostUnreadable,
    Same,
    HostChanged,
    Unreadable,
    Undecidable,
    Conflicted,
}
