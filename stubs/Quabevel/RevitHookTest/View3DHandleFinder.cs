// Stand-in for the product's window-hook library (RevitHookTest): finds the native window of a view. The host
// stand-in has no native windows, so no handle is found.
using Autodesk.Revit.DB;

namespace RevitHookTest;

public class View3DHandleFinder
{
    public ElementId ViewId { get; }

    public View3DHandleFinder(ElementId viewId) { ViewId = viewId; }

    public IntPtr FindHandle() => IntPtr.Zero;
}
