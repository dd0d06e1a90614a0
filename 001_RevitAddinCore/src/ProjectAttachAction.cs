namespace RevitAddin.Core;

public enum ProjectAttachAction
{
    RefuseConnectedToCentral,
    Bind,
    StayUnbound,
    BindNewDesignForCopy,
    RebindToReported,
    SwitchToStamp,
}
