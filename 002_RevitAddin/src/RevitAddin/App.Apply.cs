using Autodesk.Revit.UI;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The forward apply of the running payload: the applier that writes the service's design into the
/// document on Revit's turn, built at Start over the state the reverse path shares with it (the
/// coordinator, the element creator, the read baseline and its inbox, the forward pass echoes, the
/// tracked-field reader), joined to the reverse listener's sweep and hold releases, and let go at Stop.
/// The pane takes it from <see cref="ForwardApplier"/> and hands it each design the event stream delivers.
/// </summary>
public sealed partial class App
{
    private static ExternalEvent? _applyEvent;

    /// <summary>Builds the session's forward applier; runs at the end of StartReverse.</summary>
    private static void StartApply(LibrarySubstitutes substitutes, HostTypePicks picks)
    {
        if (Coordinator is not { } coordinator || ElementCreator is not { } creator || ReadBaseline is not { } baseline
            || ReadBaselineInbox is not { } inbox || ForwardEchoes is not { } echoes || TrackedFieldReader is not { } reader)
            return;
        var applier = new RevitForwardApplier(coordinator, creator, Ledger, Log.Logger, baseline, inbox, echoes, reader,
            inapplicableIntents: InapplicableIntents, sessionAccessor: () => CurrentReverseSession,
            continuationWaker: ContinuationWaker,
            constraintLedger: Constraints,
            levelIdentities: LevelIdentities,
            hostTypePicks: picks);
        // A hosted element (a door, an opening) finds its host among the coordinator's bindings.
        creator.SetHostResolver(coordinator.TryGetBoundElementId);
        // What the coordinator owns (its bindings, their identity writes) and the destructive holds it
        // requalifies are what the creator's guards judge a rebuild or a delete against.
        creator.SetOwnershipCheck(coordinator.OwnsLiveElement, coordinator.CreateOwnershipSnapshot,
            coordinator.ConfirmIdentityWrite, coordinator.OwnedLiveName);
        creator.SetDestructiveHolds(coordinator.DestructiveHolds);
        // The apply loop loads the library families a design names from the family library index.
        coordinator.UseFamilyLibraries(() => FamilyLibraryIndex?.Current,
            new RevitLibraryFamilyLoader(() => CurrentDocument,
                () => CurrentUiApp is { } ui ? new RevitDialogCancelGuard(ui, Log.Logger, RevitLibraryFamilyLoader.LogContext) : null,
                Log.Logger, () => null),
            substitutes);
        _applyEvent = ExternalEvent.Create(applier);
        applier.Bind(_applyEvent);
        if (CurrentReverseListener is { } listener)
        {
            applier.BindReverseReconcile(listener.RequestReconcile);
            // A forward pass held for the reverse sweep resumes once the sweep settles; a release of
            // dependency holds with nothing posted re-evaluates the pending work.
            listener.SweepSettled = applier.ResumeAfterSweepHold;
            listener.DependencyHoldsReleased = applier.RequestPassAfterReleasedHolds;
            listener.FlushFindings = applier.FlushInapplicableIntents;
        }
        RequestForwardApplyIfPending = applier.RequestApplyIfPending;
        ForwardApplier = applier;
    }

    /// <summary>Lets the applier go; runs at the start of StopReverse.</summary>
    private static void StopApply()
    {
        if (CurrentReverseListener is { } listener)
        {
            listener.SweepSettled = null;
            listener.DependencyHoldsReleased = null;
            listener.FlushFindings = null;
        }
        RequestForwardApplyIfPending = null;
        ForwardApplier = null;
        _applyEvent?.Dispose();
        _applyEvent = null;
    }
}
