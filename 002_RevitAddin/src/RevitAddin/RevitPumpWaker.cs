/*
 * Serves the core pump-waker contract by asking App to wake Revit's message loop.
 */
using Autodesk.Revit.Exceptions;

namespace RevitAddin;

public sealed class RevitPumpWaker : RevitAddin.Core.IPumpWaker
{
    public void Wake()
    {
        // Any exception from the wake call is swallowed, so Wake never throws.
        try
        {
            App.WakeRevitMessageLoop();
        }
        catch (Exception)
        {
        }
    }
}
