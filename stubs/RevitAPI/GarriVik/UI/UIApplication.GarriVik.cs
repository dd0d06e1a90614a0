// Stand-in for Revit's API (Autodesk.Revit.UI): the host's main window handle; the host stand-in has no native
// window, so it is zero.
namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    public IntPtr MainWindowHandle => IntPtr.Zero;
}

