// Stand-in for the product UI library (UIComponents): the settings window with its licence and update pages (WPF).
namespace UIComponents;

public class SettingsWindow : System.Windows.Window
{
    public string Page { get; private set; } = "General";
    public void OpenUpdateSettingsPage() => Page = "Update";
    public void OpenLicenseSettingsPage() => Page = "License";
}
