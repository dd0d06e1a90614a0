// Stand-in for the ModernWpf UI library (ModernWpf.Controls.Primitives): a popup window base.
namespace ModernWpf.Controls.Primitives;

public class PopupEx : System.Windows.Controls.Primitives.Popup
{
}
