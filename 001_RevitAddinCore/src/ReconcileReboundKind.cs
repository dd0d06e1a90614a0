namespace RevitAddin.Core;

public enum ReconcileReboundKind
{
    Wall,
    Floor,
    Toposolid,
    Window,
    Door,
    Ceiling,
    Stair,
    Railing,
    Grid,
    RoomSeparator,
    Room,
    Covering,
    Footing,
    Roof,
    Column,
    Beam,
    Member,
    Duct,
    Pipe,
    CableTray,
    Conduit,
}
