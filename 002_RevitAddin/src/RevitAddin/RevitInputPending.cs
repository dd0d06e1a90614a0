using System.Runtime.InteropServices;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Reports whether mouse or keyboard input is waiting in the thread's queue.</summary>
internal sealed class RevitInputPending : IInputPending
{
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("user32.dll")]
    private static extern bool GetInputState();

    /// <summary>
    /// GetInputState only checks the calling thread's queue, so call it on that thread. Where there
    /// is no user32 (not Windows) no input is ever waiting.
    /// </summary>
    public bool UserInputWaiting() => OperatingSystem.IsWindows() && GetInputState();
}
