namespace RevitAddin.Core;

public enum ReverseChannelGate
{
    Disconnected,
    ClaimNotHeld,
    ConnectedToCentral,
    HeldForWireSchema,
    NoSession,
    AnotherProject,
    AnotherDocument,
    Open,
    AwaitingGrants,
    ClaimUnproven,
    CentralModel,
    ProjectMismatch,
    SessionOnAnotherDocument,
}
