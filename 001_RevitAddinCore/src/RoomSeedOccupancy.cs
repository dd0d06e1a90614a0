namespace RevitAddin.Core;

public enum RoomSeedOccupancy
{
    Free,
    SharedWithDesignRoom,
    PersonsRoom,
}
