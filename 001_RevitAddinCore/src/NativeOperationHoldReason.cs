namespace RevitAddin.Core;

public enum NativeOperationHoldReason
{
    ChangeFailed,
    ChangeIncomplete,
    CopiedElementsUnmarked,
    EditDependenciesUnchecked,
    ProjectConnectionPending,
    SavedChangesPending,
    SavedChangesHeld,
    StoredStateUnreadable,
    ChangeCaptureFailed,
    ImportFailed,
    CaptureFailure,
    IntegrityObservationFailed,
    IdentityProofRequired,
    IncompleteOperation,
    OperationFailed,
    ProjectConnectionRequired,
    ManualEditsAwaitingReadback,
    SaveNeeded,
    RetainedMembershipReviewTerminal,
}
