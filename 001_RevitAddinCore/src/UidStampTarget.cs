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
    /// <summary>The Revit probe's name for <see cref="Missing"/>: no element at the bound id.</summary>
    Gone = Missing,
    /// <summary>The Revit probe's name for <see cref="NeverCarriesUid"/>: its carriage is NeverCarried.</summary>
    RestrictedByApplication = NeverCarriesUid,
    /// <summary>The Revit probe's name for <see cref="NoWritableParameter"/>: its carriage is NoWritableCarrier.</summary>
    Immutable = NoWritableParameter,
    /// <summary>The Revit probe's name for <see cref="MonitorsLinkElement"/>: the element monitors a linked one.</summary>
    OpenWorkshareLink = MonitorsLinkElement,
    /// <summary>The Revit probe's name for <see cref="HeldByAnotherUser"/>: another user holds it.</summary>
    CheckedOutByOther = HeldByAnotherUser,
    /// <summary>The native uid step's name for <see cref="Unreadable"/>: not proven its own to write now, or the read failed.</summary>
    Refused = Unreadable,
    /// <summary>The native uid step's name for <see cref="Writable"/>: the result its payload check is made on.</summary>
    Absent = Writable,
}
