/*
 * Toggles inversion of the visible clipping for the active document. After the same document and
 * clip-data checks as the clipping command, it refuses when all points are shown or no region is
 * active. The first call takes a snapshot of the current state, marks that snapshot as inverted
 * and stores an inverted region built from the active regions as the current region. A later call
 * that finds that snapshot in place restores it instead. In both cases the view model receives the
 * settings' effective region, the clip store is saved to the document in a transaction, and a
 * tracking event follows.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Media.Media3D;

namespace GarriVik
{
    [Transaction(TransactionMode.Manual)]
    class ClipInvertCmd : Autodesk.Revit.UI.IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                var uiDoc = commandData?.Application?.ActiveUIDocument;
                var doc = uiDoc?.Document;
                // IsValidObject also rejects a Document object that Revit no longer considers
                // valid.
                if (doc == null || !doc.IsValidObject)
                {
                    message = "No valid active document.";
                    return Result.Failed;
                }

                // Get clip settings
                if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out var docData))
                {
                    message = "Project data not found for the active document.";
                    return Result.Failed;
                }
                var clipSettingsStore = docData.ClipSettingsStore;
                var clipSettings = clipSettingsStore?.ClipSettings;
                if (clipSettings == null)
                {
                    message = "No clip data found in the active document";
                    return Result.Failed;
                }

                // Bail if "All points" are visible. The user must select a clipping region first.
                if (clipSettings.IsAllPointsActive)
                {
                    // Inverting all points would hide everything, so the command stops here before
                    // any state changes.
                    RaiseAllPointsVisibleWarning();
                    return Result.Cancelled;
                }

                // Bail if there are no clipping regions active and visible
                if (clipSettings.ActiveClippingRegions.Count == 0)
                {
                    // This also returns Cancelled before anything has been modified.
                    RaiseNoActiveClippingRegionWarning();
                    return Result.Cancelled;
                }

                // Store the current state
                if (clipSettings.ClippingRegionCurrent == null)
                {
                    // A snapshot is taken only when there is no current region, and the flag set
                    // with it is what later lets this command undo itself. In the shown commands
                    // the flag is set true only here and is cleared by the clipping command.
                    clipSettings.CreateSnapshot();
                    clipSettings.IsSnapshotInverted = true;
                }

                // Check if the current state is inverted. If so, we just "undo"
                // Otherwise, we invert the clipping region and create a snapshot
                if (clipSettings.ClippingRegionCurrent != null && clipSettings.IsSnapshotInverted)
                {
                    // Restore previous state
                    clipSettings.RestoreSnapshot();
                }
                else
                {
                    // Invert the clipping region and create a snapshot
                    
                    CLI.ClippingRegion newClipRegion = null;
                    var activeRegions = clipSettings.ActiveClippingRegions;

                    if (activeRegions.Count == 0)
                    {
                        throw new InvalidOperationException("No active clipping regions available.");
                    }

                    // A single region is inverted on its own. An already inverted region is asked
                    // for its inverse through CreateInverted instead of being wrapped a second
                    // time.
                    if (activeRegions.Count == 1)
                    {
                        var currentRegion = activeRegions.First();
                        if (currentRegion is CLI.InvertedClippingRegion invRegion)
                        {
                            newClipRegion = invRegion.CreateInverted();
                        }
                        else
                        {
                            newClipRegion = new CLI.InvertedClippingRegion(currentRegion);
                        }
                    }
                    else
                    {
                        // Several regions are inverted as a whole: active R1 and R2 give
                        // Inverted(Union(R1, R2)).
                        var unionRegion = new CLI.UnionClippingRegion(activeRegions);
                        newClipRegion = new CLI.InvertedClippingRegion(unionRegion);
                    }
                    // The inverted region is stored as the current region, and the regions it came
                    // from are deactivated next.
                    clipSettings.ClippingRegionCurrent = new ClipModel()
                    {
                        IsActive = true,
                        Name = "Current",
                        Region = newClipRegion
                    };

                    // Deactive all clipping regions
                    clipSettings.DeactivateAll();
                }

                // Update the clipping region in the view model
                PointStreamApp.Instance.m_renderSettingsViewModel.ClippingRegion = clipSettings.ClippingRegionEffective;

                // Persist to document
                using (var trans = new Transaction(doc, "Invert clipping region"))
                {
                    try
                    {
                        trans.Start();

                        // The save runs after both branches, so a restore is persisted the same
                        // way as a new inversion. A false success returns its error as the command
                        // message.
                        var (success, error) = clipSettingsStore.Serialize(doc);

                        if (!success)
                        {
                            message = error;
                            if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                            return Result.Failed;
                        }

                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        message = $"An error occurred while applying the clipping region: {ex.Message}";
                        if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                        return Result.Failed;
                    }
                }

                // Recorded for both the invert branch and the restore branch.
                TrackedEventsRevit.ClippingInverted();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = $"An error occurred: {ex.Message}";
                return Result.Failed;
            }
        }

        /// <summary>
        /// Shown when all points are active, before anything is changed.
        /// </summary>
        private void RaiseAllPointsVisibleWarning()
        {
            var dlg = new TaskDialog("All points visible");
            dlg.MainInstruction = "Inverting the current clipping region is not possible.";
            dlg.MainContent = "Inverting the clipping region is not possible because all points are currently visible. The result would be an empty view. Define a clipping region using the \"Fence\", \"Window\" or \"Circle\" commands or deactivate \"All points\" using the \"Manage\" button.";
            dlg.CommonButtons = unchecked(TaskDialogCommonButtons.Ok);
            dlg.MainIcon = unchecked(TaskDialogIcon.TaskDialogIconWarning);
            dlg.Show();
        }

        static private void RaiseNoActiveClippingRegionWarning()
        {
            var dlg = new TaskDialog("Activate a Clipping Region");
            dlg.MainInstruction = "Cannot invert clipping: no clipping region is active.";
            dlg.MainContent = "Inverting without an active clipping region would result in all points being visible. Please enable a clipping region using the \"Manage\" command.";
            dlg.CommonButtons = unchecked(TaskDialogCommonButtons.Ok);
            dlg.MainIcon = unchecked(TaskDialogIcon.TaskDialogIconWarning);
            dlg.Show();
        }
    }
}
