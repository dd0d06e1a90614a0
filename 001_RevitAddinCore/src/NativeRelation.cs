namespace RevitAddin.Core;

public enum NativeRelation
{
    None,
    SketchPart,
    WallProfilePart,
    DatumDimension,
    Dimension,
    Tag,
    NestedComponent,
    HostedInsert,
    CurtainLayoutPart,
    JoinedWall,
    JoinedFraming,
    JoinedRoomSeparator,
    ElbowPeer,
    MovesWithGrid,
    RailPart,
    StairPart,
    RunCenterLine,
    RunSystem,
    SketchedHost,
    BoundedRoom,
    PlanObject,
    WallAttachment,
}
