namespace RevitAddin.Core;

/// The host's single-cycle update contract fixed as data: which next state
/// each host event leaves, so every accepted host cycle is steppable and
/// assertable rather than implied (E-9 r2).
public static class NativeUpdateMachine
{
    /// <summary>
    /// Begin, Completed and Reset ignore the current state, and pass events leave Idle alone. Any
    /// other value, including an undefined cast, throws instead of guessing.
    /// </summary>
    public static NativeUpdateState Next(NativeUpdateState state, NativeUpdateEvent happened) => happened switch
    {
        NativeUpdateEvent.Begin => NativeUpdateState.Working,
        NativeUpdateEvent.Completed or NativeUpdateEvent.Reset => NativeUpdateState.Idle,
        NativeUpdateEvent.PassLeftWork =>
            state == NativeUpdateState.Idle ? NativeUpdateState.Idle : NativeUpdateState.Attention,
        NativeUpdateEvent.PassLeftOnlyBlocked =>
            state == NativeUpdateState.Idle ? NativeUpdateState.Idle : NativeUpdateState.BlockedPattern,
        { } other => throw new ArgumentOutOfRangeException(
            nameof(happened), other, "unhandled NativeUpdateEvent — say where it leads")
    };
}
