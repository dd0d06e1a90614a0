namespace RevitAddin.Core;

/// <summary>
/// The host's wire parse for a reconnect decision's target: any value outside
/// the two wire tokens is rejected.
/// </summary>
public static class ReconnectTargets
{
    /// <exception cref="InvalidOperationException">
    /// The target is outside the two tokens.
    /// </exception>
    public static ReconnectTarget Parse(string? wire) => wire switch
    {
        "previous" => ReconnectTarget.Previous,
        "new" => ReconnectTarget.New,
        _ => throw new InvalidOperationException(ProjectDisconnectPrompts.UnknownReconnectTarget(wire)),
    };
}
