using System.Linq;
using UIComponents.Dialogs;

namespace GarriVik
{
    internal partial class ClipManagerSession
    {
        /// <summary>
        /// Fills the manager's list from the settings ("All points" first) and connects the list
        /// and its buttons to the handlers.
        /// </summary>
        private void Wire()
        {
            var vm = _dialog.Model;
            vm.IsAllPointsActive = _settings.IsAllPointsActive;

            var allPoints = new ClipManagerItemViewModel { IsAllPoints = true, DisplayName = "All points", IsActive = _settings.IsAllPointsActive };
            allPoints.PropertyChanged += OnAllPointsPropertyChanged;
            vm.Items.Add(allPoints);

            foreach (var clipModel in _settings.ClippingRegions)
                vm.Items.Add(CreateItemVm(clipModel));

            vm.IsMultiSelectionMode = _settings.ClippingRegions.Count(r => r.IsActive) > 1;
            vm.SaveRequested += OnSave;
            vm.ResetRequested += OnReset;
            vm.DeleteRequested += item =>
            {
                var clipModel = _settings.ClippingRegions.FirstOrDefault(r => r.Index == item.Index);
                if (clipModel != null)
                    DeleteClip(clipModel);
            };
        }

        private ClipManagerItemViewModel CreateItemVm(ClipModel clipModel)
        {
            var itemVm = new ClipManagerItemViewModel
            {
                Index = clipModel.Index,
                DisplayName = clipModel.Name,
                IsActive = clipModel.IsActive
            };
            itemVm.PropertyChanged += (s, e) => OnItemPropertyChanged(s, e, clipModel);
            return itemVm;
        }
    }
}
