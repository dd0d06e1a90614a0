namespace RevitAddin.Core;

public enum ProjectAttachAction
{
    RefuseConnectedToCentral,
    Bind,
    StayUnbound,
    BindNewDesignForCopy,
    RebindToReported,
    SwitchToStamp,
    RequireWithoutProject,
    GiveUpSwitch,
    OpenClaimed,
    ReconnectDisconnected,
    AskWidgetToSwitch,
}
