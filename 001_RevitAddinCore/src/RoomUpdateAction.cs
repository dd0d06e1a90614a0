namespace RevitAddin.Core;

public enum RoomUpdateAction
{
    None,
    Place,
    Move,
}
