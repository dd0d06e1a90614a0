// Stand-in for Revit's UIFramework: the host's main window and its view frames. The host stand-in has no native
// main window, so getMainWnd gives null.
namespace UIFramework;

public partial class MainWindow
{
    private readonly List<MFCMDIChildFrameControl> _views = new();

    public static MainWindow? getMainWnd() => null;

    public IEnumerable<MFCMDIChildFrameControl> getAllViews() => _views.ToList();
}
