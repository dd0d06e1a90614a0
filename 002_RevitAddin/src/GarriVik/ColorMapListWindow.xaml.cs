/*
 * Shows a popup list of color map profiles in which each one can be added, edited or deleted
 * through a modal selection dialog. The view model changes the caller's List in place and mirrors
 * every change into an ObservableCollection, which the list view binds to through a read-only
 * wrapper. Selection changes, and each property change inside an open edit dialog, are raised as
 * CurrentColorMapChanged so listeners can show the map being picked or edited. StaysOpen is set
 * true around each modal dialog or message box so the popup is not dismissed while focus is away.
 */
using UIComponents;
using System;
using System.Windows;
using System.Windows.Controls;
using CLI;

namespace GarriVik
{
    public class ColorMapEventArgs : EventArgs
    {
        public ColorMapModel Current { get; set; }
    }

    public class ColorMapListWindowViewModel
    {
        public ColorMapUnits Units { get; set; }

        public bool ToggleExperimentalFeatures { get; set; } = false;

        /// <summary>
        /// The caller's own list, held by reference, so it sees every Add, Remove and Replace made
        /// through this view model.
        /// </summary>
        System.Collections.Generic.List<ColorMapModel> _colorMaps;

        System.Collections.ObjectModel.ObservableCollection<ColorMapModel> _items;

        /// <summary>
        /// The UI binds to this read-only wrapper, so edits must go through Add, Remove and Replace
        /// to keep both collections in step.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyObservableCollection<ColorMapModel> Items { get; }

        public ColorMapListWindowViewModel(System.Collections.Generic.List<ColorMapModel> colorMaps, ColorMapUnits units, bool toggleExperimentalFeatures)
        {
            Units = units;
            _colorMaps = colorMaps;
            // Both collections start in the same order, and Replace relies on that when it uses
            // one index for both.
            _items = new System.Collections.ObjectModel.ObservableCollection<ColorMapModel>(_colorMaps);
            Items = new System.Collections.ObjectModel.ReadOnlyObservableCollection<ColorMapModel>(_items);
            ToggleExperimentalFeatures = toggleExperimentalFeatures;
        }

        public void Add(ColorMapModel colorMap)
        {
            _colorMaps.Add(colorMap);
            _items.Add(colorMap);
        }

        public void Remove(ColorMapModel colorMap)
        {
            _colorMaps.Remove(colorMap);
            _items.Remove(colorMap);
        }

        /// <summary>
        /// Keeps the profile's position: with [A, B, C], replacing B with B2 finds index 1, removes
        /// B from both collections and inserts B2 at 1, giving [A, B2, C]. The original must be
        /// present, because IndexOf returns -1 otherwise and Insert then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void Replace(ColorMapModel original, ColorMapModel updated)
        {
            int index = _colorMaps.IndexOf(original);
            Remove(original);
            _colorMaps.Insert(index, updated);
            _items.Insert(index, updated);
        }
    }

    /// <summary>
    /// Interaction logic for ColorMapListWindow.xaml
    /// </summary>
    public partial class ColorMapListWindow : ModernWpf.Controls.Primitives.PopupEx
    {
        /// <summary>
        /// Raised with the selected map, or with a preview built from an open dialog; Current can
        /// be null when the selection is cleared.
        /// </summary>
        public event EventHandler<ColorMapEventArgs> CurrentColorMapChanged;

        ColorMapListWindowViewModel _model;

        public ColorMapListWindow(
            System.Collections.Generic.List<ColorMapModel> colorMaps, 
            ColorMapUnits units,
            bool toggleExperimentalFeatures = false)
        {
            _model = new ColorMapListWindowViewModel(colorMaps, units, toggleExperimentalFeatures);
            DataContext = _model;
            InitializeComponent();
        }

        void AddProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the popup open while the modal dialog has focus, and is restored once the
            // dialog returns.
            StaysOpen = true;
            // A null model asks the dialog to create a new profile rather than edit an existing
            // one.
            var dialog = new ColorMapSelectionDialog(null, _model.Units, _model.ToggleExperimentalFeatures);
            // Forwards each edit as a live preview while the dialog is open, and is detached once
            // ShowDialog returns so the handler does not stay attached to the dialog's view model.
            dialog.ViewModel.PropertyChanged += ColorMapEditUpdated; 
            dialog.ShowDialog();
            dialog.ViewModel.PropertyChanged -= ColorMapEditUpdated;
            StaysOpen = false;

            // A cancelled or closed dialog leaves DialogResult false or null, so nothing is added
            // even though listeners may already have received previews.
            if (!dialog.DialogResult.GetValueOrDefault()) return;

            _model.Add(dialog.Model);
        }

        void EditButton_Click(object sender, RoutedEventArgs e)
        {
            StaysOpen = true;
            var button = sender as Button;
            // Each row's button inherits that row's ColorMapModel as its DataContext, which
            // identifies the profile to edit.
            var colorMapModel = button.DataContext as ColorMapModel;
            var dialog = new ColorMapSelectionDialog(colorMapModel, _model.Units, _model.ToggleExperimentalFeatures);
            dialog.ViewModel.PropertyChanged += ColorMapEditUpdated;
            dialog.ShowDialog();
            dialog.ViewModel.PropertyChanged -= ColorMapEditUpdated;
            StaysOpen = false;

            if (!dialog.DialogResult.GetValueOrDefault()) return;

            // The dialog's model takes the old one's place instead of the old object being
            // changed.
            _model.Replace(colorMapModel, dialog.Model);
        }

        void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            StaysOpen = true;
            // Asked before anything is removed, and deletion goes ahead only on Yes.
            var result = MessageBox.Show("Do you really want to permanently delete this color map profile?", "Delete?", MessageBoxButton.YesNo);
            StaysOpen = false;

            if (result != MessageBoxResult.Yes) return;

            var button = sender as Button;
            // Removes the first entry equal to this model from both the caller's list and the
            // displayed collection.
            var colorMapModel = button.DataContext as ColorMapModel;
            _model.Remove(colorMapModel);
        }

        void ColorMapsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null when nothing is selected, and the event still fires with
            // Current set to null.
            var colorMap = ColorMapsList.SelectedValue as ColorMapModel;
            CurrentColorMapChanged?.Invoke(this, new ColorMapEventArgs { Current = colorMap });
        }

        void ColorMapEditUpdated(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var model = sender as ColorMapSelectionDialogModel;
            // Rebuilds a full model from the dialog's current state on every property change, so
            // the preview reflects every field rather than just the one that changed.
            var colorMap = model.ToColorMapModel();
            CurrentColorMapChanged?.Invoke(this, new ColorMapEventArgs { Current = colorMap });
        }
    }
}
