namespace RevitAddin;

/// <summary>
/// Where a stamp write stands on its element: worksharing's verdict (writable, held by another
/// user, a member of a native group) or, for a planned stamp, its element gone or the stamp
/// already in place.
/// </summary>
internal enum StampTarget
{
    Writable,
    ForeignHeld,
    NativeGroupMember,
    ElementGone,
    StillPlanted,
}
