using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Implements <see cref="IPumpWaker"/> by waking the Revit message loop.
/// </summary>
public sealed class RevitPumpWaker : IPumpWaker
{
    /// <summary>
    /// Nudges Revit so finished background results are handled now, not at the next idle tick.
    /// </summary>
    public void Wake() => App.WakeRevitMessageLoop();
}
