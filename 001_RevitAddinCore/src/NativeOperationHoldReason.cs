/*
 * Fourteen hold reasons for a native operation, numbered 0 to 13 in declared order, so
 * ChangeFailed is the default value; inserting one mid-list renumbers every reason after it.
 */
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
    IdentityProofRequired,
    ManualEditsAwaitingReadback,
    SaveNeeded,
    RetainedMembershipReviewTerminal,
}
