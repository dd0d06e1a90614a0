// Stand-in for the product UI library (UIComponents.Dialogs): the insert point cloud dialog (a WPF window).
namespace UIComponents.Dialogs;

public class MainWindow : System.Windows.Window
{
    public InsertDialogModel Model { get; } = new();
}
