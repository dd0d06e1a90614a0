/*
 * Three changes; Revert and Retirement equal DoorRemoved, and NativeMoves equals DoorAdded.
 */
namespace RevitAddin.Core;

public enum CurtainPanelSwapChange
{
    None,
    DoorRemoved,
    DoorAdded,
    Revert = DoorRemoved,
    Retirement = DoorRemoved,
    NativeMoves = DoorAdded,
}
