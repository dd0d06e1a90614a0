namespace RevitAddin.Core;

public enum RoomTextRestamp
{
    NothingToWrite,
    HumanHeld,
    Write,
}
