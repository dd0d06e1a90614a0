/*
 * A popup bound to an IcpSettingsViewModel. Reset restores the model's values, and Apply raises
 * OnApply so the owner can act on the current settings before the popup closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarriVik
{
    public partial class IcpSettingsWindow : ModernWpf.Controls.Primitives.PopupEx
    {
        private IcpSettingsViewModel icpSettings;

        public IcpSettingsWindow(IcpSettingsViewModel icpSettings)
        {
            this.icpSettings = icpSettings;
            InitializeComponent();
            // DataContext is set after InitializeComponent, so bindings resolve once the model is
            // assigned.
            DataContext = icpSettings;
        }

        public delegate void OnApplyHandler();
        public event OnApplyHandler OnApply;


        private void ResetClick(object sender, RoutedEventArgs e)
        {
            icpSettings.Reset();
        }

        private void ApplyClick(object sender, RoutedEventArgs e)
        {
            // Handlers run while the popup is still open, and IsOpen is cleared only after they
            // return.
            OnApply?.Invoke();
            IsOpen = false;
        }

    }


}
