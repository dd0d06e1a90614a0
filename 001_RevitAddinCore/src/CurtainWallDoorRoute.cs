/*
 * Three door routes; PanelDoor equals PanelSwap and Held equals Hold.
 */
namespace RevitAddin.Core;

public enum CurtainWallDoorRoute
{
    PanelSwap,
    WallDoor,
    Hold,
    PanelDoor = PanelSwap,
    Held = Hold,
}
