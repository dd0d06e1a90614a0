namespace RevitAddin.Core;

/// <summary>
/// Whether a hosted element may be written onto its host.
/// </summary>
public static class HostedWriteOwnership
{
    /// <summary>
    /// Whether the ownership rule applies: only on a wall host, and only to an
    /// opening or to a wall-hosted covering that carries a patch.
    /// </summary>
    public static bool Applies(IElementCommand command, bool hostIsWall) =>
        hostIsWall
        && command is CreateOpeningCommand
            or CreateWallHostedCoveringCommand { Patch: not null };

    /// <summary>
    /// Whether the host this command names is one the pass is entitled to
    /// write. A wall host is owned only when this pass creates it; for any
    /// other host the caller's <paramref name="owned"/> check decides.
    /// </summary>
    public static bool Owns(bool isWall, bool createdThisPass, Func<bool> owned) =>
        isWall ? createdThisPass : owned();
}
