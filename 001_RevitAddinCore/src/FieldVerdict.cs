namespace RevitAddin.Core;

public enum FieldVerdict
{
    KeepPersons,
    Converged,
    Write,
    WriteOverUnread,
    KeepUnreadable,
}
