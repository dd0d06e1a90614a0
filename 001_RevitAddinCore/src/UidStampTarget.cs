namespace RevitAddin.Core;

public enum UidStampTarget
{
    Missing,
    GroupMember,
    HeldByAnotherUser,
    MonitorsLinkElement,
    NoWritableParameter,
    Unreadable,
    RolledBack,
    AlreadyCurrent,
    Writable,
    NeverCarriesUid,
    Gone,
    RestrictedByApplication,
    Immutable,
    OpenWorkshareLink,
    CheckedOutByOther,
    Refused,
    Absent,
}
