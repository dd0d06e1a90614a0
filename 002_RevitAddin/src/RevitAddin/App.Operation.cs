using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;

namespace RevitAddin;

/// <summary>The session's operation guard and the buttons that act on it (Pause, Stop).</summary>
public sealed partial class App
{
    /// <summary>
    /// The guard every apply and read pass runs under; the Pause and Stop buttons act on it. Null
    /// while no session has started one.
    /// </summary>
    public static OperationGuard? CurrentGuard { get; internal set; }

    static partial void BindOperationCommands(Dictionary<RibbonButton, IExternalCommand> commands)
    {
        CurrentGuard ??= new OperationGuard();
        commands[RibbonButton.Pause] = new OperationPauseCommand();
        commands[RibbonButton.Terminate] = new OperationControlCommand();
    }

    /// <summary>The Stop button's confirmed stop: the guard stops every operation it runs.</summary>
    public static void HardStop() => CurrentGuard?.Stop();
}
