// Stand-in for Revit's UIFramework: the frame of one open view.
namespace UIFramework;

public partial class MFCMDIChildFrameControl
{
    public IntPtr hostHWnd { get; set; }
    public bool isClosing { get; set; }

    public event EventHandler? IsClosing;
    public event EventHandler? Loaded;

    public void RaiseLoaded() => Loaded?.Invoke(this, EventArgs.Empty);

    public void RaiseClosing()
    {
        isClosing = true;
        IsClosing?.Invoke(this, EventArgs.Empty);
    }
}
