namespace RevitAddin.Core;

/// <summary>
/// What a session report does to a document (<see cref="PaneAttachPolicy.DecideProjectAttach"/>).
/// The attacher's names for the same decisions are the same values.
/// </summary>
public enum ProjectAttachAction
{
    RefuseConnectedToCentral,
    Bind,
    StayUnbound,
    BindNewDesignForCopy,
    RebindToReported,
    SwitchToStamp,
    RequireWithoutProject = RefuseConnectedToCentral,
    GiveUpSwitch = RebindToReported,
    OpenClaimed = BindNewDesignForCopy,
    ReconnectDisconnected = StayUnbound,
    AskWidgetToSwitch = SwitchToStamp,
}
