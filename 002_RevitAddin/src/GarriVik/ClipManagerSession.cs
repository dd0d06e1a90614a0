/*
 * Connects the clip manager dialog to the stored clip settings and pushes the effective clipping
 * region to the render settings after changes. The constructor creates the dialog and an external
 * event that serializes the settings, then calls Wire. Open hooks that event to the dialog's
 * Closed event and shows the dialog. The handlers for saving, resetting, deleting, the all-points
 * item and activation of an item all update ClipSettings first and only then call
 * RefreshClippingRegion, so the renderer reads a consistent region. Renaming an item changes only
 * the model's name and does not refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;
using Logging;
using UIComponents.Dialogs;

namespace GarriVik
{
    internal partial class ClipManagerSession
    {
        private readonly ClipSettings _settings;
        private readonly ClipManager _dialog;
        /// <summary>
        /// Serialization runs through an ExternalEvent, so it executes in a Revit API context
        /// rather than directly from the dialog's Closed callback.
        /// </summary>
        private readonly ExternalEvent _serializeEvent;

        public ClipManagerSession(ClipSettings settings)
        {
            _settings = settings;
            _dialog = new ClipManager();
            _serializeEvent = ExternalEvent.Create(new ClipSettingsSerializeEventHandler());
            Wire();
        }

        public void Open()
        {
            // Settings are written out once the dialog closes, not after each individual edit.
            _dialog.Closed += (s, e) => _serializeEvent.Raise();
            _dialog.IsOpen = true;
        }

        // ------------------------------------------------------------
        // Save — promote current clip to a saved region
        // ------------------------------------------------------------

        private void OnSave(ClipManagerViewModel vm)
        {
            // The saved clip takes the effective region as it stands at this moment and an index
            // one above GetMaxIndex, and it starts out active.
            var newModel = new ClipModel
            {
                Name   = vm.NewClipName,
                IsActive = true,
                Region = _settings.ClippingRegionEffective,
                Index  = _settings.GetMaxIndex() + 1,
            };

            // Saving makes the new clip the only active one: every model and every existing item
            // view model is deactivated before the new item is added as active.
            _settings.DeactivateAll();
            foreach (var itemVm in vm.Items)
                itemVm.IsActive = false;

            // The in-progress pick and the snapshot are cleared because the saved clip now holds
            // that region; after this, Reset has nothing to restore.
            _settings.ClippingRegionCurrent = null;
            _settings.ClearSnapshot();

            _settings.ClippingRegions.Add(newModel);
            var itemVmNew = CreateItemVm(newModel);
            itemVmNew.IsActive = true;
            vm.Items.Add(itemVmNew);
            vm.SelectedItem           = itemVmNew;
            RefreshClippingRegion();
            // The count is taken after the add, so it includes the clip that was just saved.
            TrackedEventsRevit.ClippingSaved(_settings.ClippingRegions.Count);
        }

        // ------------------------------------------------------------
        // Reset — restore snapshot or clear current picking
        // ------------------------------------------------------------

        private void OnReset()
        {
            if (_settings.HasSnapshot)
            {
                _settings.RestoreSnapshot();

                // Reconcile each ClipManagerItemViewModel.IsActive against ClipModel.IsActive.
                // Only write when values actually differ.
                var vm = _dialog.Model;
                // Multi-selection mode is switched on when the restored state has more than one
                // active clip; it is never switched off here.
                if (_settings.ClippingRegions.Count(x => x.IsActive) > 1)
                {
                    vm.IsMultiSelectionMode = true;
                }

                var allPointsItemVm = vm.Items.FirstOrDefault(x => x.IsAllPoints);
                if (allPointsItemVm != null && allPointsItemVm.IsActive != _settings.IsAllPointsActive)
                {
                    allPointsItemVm.IsActive = _settings.IsAllPointsActive;
                }

                foreach (var itemVm in vm.Items.Where(x => !x.IsAllPoints))
                {
                    // Items are matched to models by Index; an item whose index has no model keeps
                    // its current state.
                    var clipModel = _settings.ClippingRegions.FirstOrDefault(r => r.Index == itemVm.Index);
                    if (clipModel != null && itemVm.IsActive != clipModel.IsActive)
                    {
                        itemVm.IsActive = clipModel.IsActive;
                    }
                }
            }
            else
            {
                // Without a snapshot, Reset only drops the in-progress pick and leaves the saved
                // clips as they are.
                _settings.ClippingRegionCurrent = null;
            }

            RefreshClippingRegion();
        }

        // ------------------------------------------------------------
        // Delete
        // ------------------------------------------------------------

        private void DeleteClip(ClipModel clipModel)
        {
            // The refresh runs straight after the removal so the effective region no longer
            // includes the deleted clip.
            _settings.ClippingRegions.Remove(clipModel);
            RefreshClippingRegion();
        }

        // ------------------------------------------------------------
        // All-Points checkbox
        // ------------------------------------------------------------

        private void OnAllPointsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsActive changes on an item view model matter here; other senders and other
            // properties are ignored.
            if (!(sender is ClipManagerItemViewModel svm))
                return;

            if (e.PropertyName != nameof(ClipManagerItemViewModel.IsActive))
                return;

            // The flag is copied to both the settings and the dialog model before the refresh, so
            // both agree when the region is recomputed.
            _settings.IsAllPointsActive  = svm.IsActive;
            _dialog.Model.IsAllPointsActive = svm.IsActive;
            RefreshClippingRegion();
        }

        // ------------------------------------------------------------
        // Item property changes
        // ------------------------------------------------------------

        private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e, ClipModel clipModel)
        {
            if (!(sender is ClipManagerItemViewModel svm))
                return;

            switch (e.PropertyName)
            {
                case nameof(ClipManagerItemViewModel.IsActive):
                    // Toggling activation changes the effective region, so it refreshes; a rename
                    // in the DisplayName case leaves the region unchanged and does not.
                    clipModel.IsActive           = svm.IsActive;
                    RefreshClippingRegion();
                    break;

                case nameof(ClipManagerItemViewModel.DisplayName):
                    clipModel.Name = svm.DisplayName;
                    break;
            }
        }


        private void RefreshClippingRegion()
        {
            // Assigning to the shared render settings view model is how the region reaches the
            // renderer; each handler that changes the region ends here.
            PointStreamApp.Instance.m_renderSettingsViewModel.ClippingRegion = _settings.ClippingRegionEffective;
        }
    }
}
