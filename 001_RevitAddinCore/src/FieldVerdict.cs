/*
 * Five distinct verdicts; every later name aliases one, e.g. Destructive, HostBeats, HostChanged
 * and Conflicted all equal KeepPersons.
 */
namespace RevitAddin.Core;

public enum FieldVerdict
{
    KeepPersons,
    Converged,
    Write,
    WriteOverUnread,
    KeepUnreadable,
    Indeterminate = KeepUnreadable,
    Destructive = KeepPersons,
    HostBeats = KeepPersons,
    HostUnreadable = KeepUnreadable,
    Same = Converged,
    HostChanged = KeepPersons,
    Unreadable = KeepUnreadable,
    Undecidable = KeepUnreadable,
    Conflicted = KeepPersons,
}
