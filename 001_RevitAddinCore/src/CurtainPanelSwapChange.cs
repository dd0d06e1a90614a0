namespace RevitAddin.Core;

public enum CurtainPanelSwapChange
{
    None,
    DoorRemoved,
    DoorAdded,
    Revert,
    NativeMoves,
    Retirement,
}
