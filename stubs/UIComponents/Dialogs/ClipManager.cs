// Stand-in for the product UI library (UIComponents.Dialogs): the clipping manager popup (WPF).
namespace UIComponents.Dialogs;

public class ClipManager : System.Windows.Controls.Primitives.Popup
{
    public ClipManagerViewModel Model { get; } = new();
}
