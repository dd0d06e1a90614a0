namespace RevitAddin.Core;

public enum DocumentWriteHold
{
    None,
    History,
    ReadOnly,
    UnqualifiedWorksharing,
    UnqualifiedFamilyDocument,
    UncertainEvidence,
    CentralModel,
    Unknown,
    FamilyDocument,
    RedoWouldBeLost,
    Workshared,
    Forbidden,

    /// <summary>
    /// The attach policy's name for the hold under which nothing waits (PaneAttachPolicy.ReportAwaitsWriteAuthority):
    /// the same value as <see cref="None"/>.
    /// </summary>
    Denied = None,
}
