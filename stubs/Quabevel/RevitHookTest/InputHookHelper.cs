// Stand-in for the product's window-hook library (RevitHookTest): hooks mouse input of a view window and hands it
// to an external event handler. Without native windows no input arrives; the helper keeps its state.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHookTest;

public class InputHookHelper : IDisposable
{
    public IntPtr Handle { get; }
    public IExternalEventHandler Handler { get; private set; }
    public ViewOrientation3D? DefaultOrientation { get; private set; }
    public bool HooksInstalled { get; private set; }

    public InputHookHelper(IntPtr handle, IExternalEventHandler handler)
    {
        Handle = handle;
        Handler = handler;
    }

    public void SetEventHandler(IExternalEventHandler handler) => Handler = handler;
    public void SetDefaultOrientation(ViewOrientation3D orientation) => DefaultOrientation = orientation;
    public void InstallHooks() => HooksInstalled = true;
    public void Dispose() => HooksInstalled = false;
}
