using System.Diagnostics.CodeAnalysis;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;

namespace RevitAddin {
    // Pauses the running operation; while it is paused or stopped the same
    // command resumes it.
    [Transaction(TransactionMode.Manual)]
    public sealed class OperationPauseCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            var guard = App.CurrentGuard;
            // Without a guard the command does nothing and still reports success.
            if (guard is null)
                return Result.Succeeded;
            // Resuming needs no confirmation.
            if (ShouldResume(guard)) {
                guard.Resume();
                return Result.Succeeded;
            }
            // Pausing asks first; a declined confirmation also returns success.
            if (OperationConfirmationDialog.Confirm(OperationControlAction.Pause))
                guard.Pause();
            return Result.Succeeded;
        }

        // A stopped guard is not paused, but resuming is the only action that
        // releases it, so the command resumes it too.
        private static bool ShouldResume(OperationGuard guard) {
            return guard.IsPaused || guard.State == AddinRunState.Stopped;
        }
    }
}
