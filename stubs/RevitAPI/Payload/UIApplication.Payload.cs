// Stand-in for Revit's API (Autodesk.Revit.UI): the main window's handle of the running session; the host
// stand-in has no window, so it is zero.
namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    public IntPtr MainWindowHandle => IntPtr.Zero;
}
