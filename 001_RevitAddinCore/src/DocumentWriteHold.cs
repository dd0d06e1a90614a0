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
    Denied,
    Unknown,
    FamilyDocument,
    RedoWouldBeLost,
    Workshared,
    Forbidden,
}
