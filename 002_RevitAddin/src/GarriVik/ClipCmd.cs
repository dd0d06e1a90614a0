/*
 * Creates a clipping region for the active point cloud view from an area the user picks, with the
 * pick shape set by the type argument T. Execute runs a chain of checks first: the document, the
 * main window handle, a supported view, the per-document clip data, Quabevel point clouds, and
 * something visible to clip. It then hands the view and window handle to ClipGeometryPicker.
 * MakeIntersection combines the picked region with the active regions, and the result is stored as
 * the settings' current region, pushed to the render view model and written to the document inside
 * a Revit transaction, with a usage event recorded last. Any exception ends the command as Failed
 * with its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace GarriVik
{
    /// <summary>
    /// Manual transaction mode lets Execute open its own Transaction when saving. T needs a
    /// parameterless constructor because a fresh T is created each time its pick mode is read.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    class ClipCmd<T> : IExternalCommand where T : IPickModeProvider, new()
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                var uiDoc = commandData?.Application?.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc == null)
                {
                    message = "No active document found.";
                    return Result.Failed;
                }
                // ClipGeometryPicker needs the window handle, so a missing one fails before any
                // dialog or pick starts.
                var hwnd = commandData?.Application?.MainWindowHandle;
                if (!hwnd.HasValue)
                {
                    message = "Revit main window handle not found.";
                    return Result.Failed;
                }

                // Bail if we do not support the given view (e.g. panoram)
                if (!PickHelper.IsViewSupported(uiDoc?.Document?.ActiveView))
                {
                    message = "Clipping is not supported for the current view type.";
                    return Result.Failed;
                }

                // Get clipping settings
                if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out var docData))
                {
                    // Clip settings are kept per open document in the application's m_docData, and
                    // a document with no entry there cannot be clipped.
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

                // Bail if there are no point clouds in the project
                if (!HasQuabevelPointClouds(doc))
                {
                    // The warning dialog takes the place of an error message here, so the command
                    // returns Cancelled and leaves message unset.
                    RaiseNoPointCloudsWarning();
                    return Result.Cancelled;
                }

                // Bail if there are no clipping regions active and visible
                var anyActiveClippingRegions = clipSettings.ActiveClippingRegions.Any();
                // Either an active region or the all-points state is enough to go on. The
                // all-points case needs no regions because the picked area is then used on its
                // own.
                if (!anyActiveClippingRegions && !clipSettings.IsAllPointsActive)
                {
                    RaiseNoActiveClippingRegionWarning();
                    return Result.Cancelled;
                }

                // Run the clipping picker
                var picker = new ClipGeometryPicker(uiDoc, hwnd.Value, new T().PickMode);

                // The result of Run reports Cancelled, Failed with a Reason, or the picked CLI
                // region in Result.
                var result = picker.Run();

                if (result.Cancelled)
                    return Result.Cancelled;
                if (result.Failed)
                {
                    // A view without a point cloud renderer gets its own warning and ends as
                    // Cancelled. Every other failure reason is reported through message.
                    if (result.Reason == PickFailureReason.NoPointCloudRenderer)
                    {
                        RaiseNoPointCloudRendererWarning();
                        return Result.Cancelled;
                    }
                    message = $"Could not create the clipping region: {result.Reason}";
                    return Result.Failed;
                }

                // This is read from the picked region before it is combined, and is used only for
                // the tracking event at the end.
                var inverted = result.Result is CLI.InvertedClippingRegion;

                // Update the backend geometry and the clip model

                // Create a snapshot first, only if the stack is empty.
                if (clipSettings.ClippingRegionCurrent == null)
                {
                    clipSettings.CreateSnapshot();
                }
                // Clearing the flag means a following invert command takes its invert branch
                // instead of restoring this snapshot.
                clipSettings.IsSnapshotInverted = false;

                // Apply the new clipping region
                CLI.ClippingRegion newClipRegion = null;
                if (clipSettings.IsAllPointsActive)
                {
                    // No active clipping regions, so we can set the new one directly
                    newClipRegion = result.Result;
                }
                else
                {
                    var activeRegions = clipSettings.ActiveClippingRegions;

                    if (activeRegions.Count == 0)
                    {
                        // Should never happen, as we checked this earlier
                        throw new InvalidOperationException("No active clipping regions available.");
                    }

                    if (activeRegions.Count == 1)
                    {
                        // Example: one active region that is itself Intersection(A, B), with a
                        // picked region P, gives Intersection(P, A, B) after flattening.
                        newClipRegion = MakeIntersection(result.Result, activeRegions.First());
                    }
                    else
                    {
                        // Several active regions are first merged into one union. Active R1 and R2
                        // with a picked P give Intersection(P, Union(R1, R2)), and the union is
                        // kept whole because only intersections are flattened.
                        var unionRegion = new CLI.UnionClippingRegion(activeRegions);
                        newClipRegion = MakeIntersection(result.Result, unionRegion);
                    }
                }

                // The combined region is stored as the current region named Current, and the
                // stored regions it was built from are deactivated right after.
                clipSettings.ClippingRegionCurrent = new ClipModel()
                {
                    IsActive = true,
                    Name = "Current",
                    Region = newClipRegion
                };

                // Deactive all clipping regions
                clipSettings.DeactivateAll();

                // Update the clipping region in the view model
                PointStreamApp.Instance.m_renderSettingsViewModel.ClippingRegion = newClipRegion;

                // Persist to document
                using (var trans = new Transaction(doc, "Add clipping region"))
                {
                    try
                    {
                        trans.Start();

                        // Serialize writes the store to the document and reports failure as a
                        // (success, error) pair. Revit requires an open transaction for any
                        // document change.
                        var (success, error) = clipSettingsStore.Serialize(doc);

                        if (!success)
                        {
                            message = error;
                            // Rolling back only a started, unended transaction keeps RollBack from
                            // being called on a transaction that is not open.
                            if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                            return Result.Failed;
                        }

                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        message = $"An error occurred while saving the clipping region: {ex.Message}";
                        if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                        return Result.Failed;
                    }
                }

                // This is reached only after a committed save, and a new T is created again to
                // read the same pick mode.
                TrackedEventsRevit.ClippingDefined(new T().PickMode, inverted);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = $"An error occurred: {ex.Message}";
                return Result.Failed;
            }
        }

        /// <summary>
        /// Combines two regions into one flat intersection. A null on either side returns the
        /// other, so two nulls return null.
        /// </summary>
        CLI.ClippingRegion MakeIntersection(CLI.ClippingRegion clip1, CLI.ClippingRegion clip2)
        {
            // If the new clipping region is empty, revert to previous.
            if (clip1 == null)
                return clip2;

            // If the previous clipping region is empty, use new one.
            if (clip2 == null)
                return clip1;

            // Gather existing regions into a temporary list
            var allRegions = new List<CLI.ClippingRegion>();

            // Flattening goes one level deep: the members of an intersection are copied as they
            // are, even when a member is itself an intersection.
            void AddFlattened(CLI.ClippingRegion region)
            {
                // Flatten nested intersections
                if (region is CLI.IntersectionClippingRegion intersection)
                {
                    for (int i = 0; i < intersection.Count; i++)
                    {
                        allRegions.Add(intersection[i]);
                    }
                }
                else
                {
                    allRegions.Add(region);
                }
            }

            AddFlattened(clip1);
            AddFlattened(clip2);

            // Create a single intersection
            return new CLI.IntersectionClippingRegion(allRegions);
        }

        /// <summary>
        /// Shows a modal warning with only an OK button when there is neither an active region nor
        /// the all-points state.
        /// </summary>
        static private void RaiseNoActiveClippingRegionWarning()
        {
            var dlg = new TaskDialog("Activate a Clipping Region");
            dlg.MainInstruction = "To create a new clipping, at least one clipping region must be visible or activated.";
            dlg.MainContent = "Without an active section of the point cloud to work from, the clipping would result in an empty view. Please enable a region using the \"Manage\" button.";
            dlg.CommonButtons = unchecked(TaskDialogCommonButtons.Ok);
            dlg.MainIcon = unchecked(TaskDialogIcon.TaskDialogIconWarning);
            dlg.Show();
        }

        static private void RaiseNoPointCloudRendererWarning()
        {
            var dlg = new TaskDialog("Unsupported View");
            dlg.MainInstruction = "A point cloud view is required to create clipping regions.";
            dlg.MainContent = "Clipping regions can only be created in point cloud views. Panoramic views do not support clipping creation.";
            dlg.CommonButtons = unchecked(TaskDialogCommonButtons.Ok);
            dlg.MainIcon = unchecked(TaskDialogIcon.TaskDialogIconWarning);
            dlg.Show();
        }

        /// <summary>
        /// Shown when no point cloud in the project is registered with the point stream engine.
        /// </summary>
        private void RaiseNoPointCloudsWarning()
        {
            var dlg = new TaskDialog("No Point Clouds Found");
            dlg.MainInstruction = "No Quabevel point clouds were found in the current project.";
            dlg.MainContent = "Clipping regions are only supported for Quabevel point clouds. Other point cloud types, such as Autodesk ReCap(*.rcp, *.rcs), are not supported.";
            dlg.CommonButtons = unchecked(TaskDialogCommonButtons.Ok);
            dlg.MainIcon = unchecked(TaskDialogIcon.TaskDialogIconWarning);
            dlg.Show();
        }

        static bool HasQuabevelPointClouds(Document doc)
        {
            // A point cloud counts only when its element Name is a key in the engine's
            // AccessObjects, and Any stops at the first match.
            var quabevelPointClouds = new FilteredElementCollector(doc)
                .OfClass(typeof(PointCloudInstance))
                .Select(el => el as PointCloudInstance)
                .Where(pc =>
                {
                    // Check if the point cloud name exists in the Quabevel access objects
                    return PointStreamApp.Instance.PointStreamEngine.AccessObjects.ContainsKey(pc.Name);
                });

            return quabevelPointClouds.Any();
        }
    }
}
