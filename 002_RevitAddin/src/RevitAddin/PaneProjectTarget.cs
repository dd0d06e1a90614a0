namespace RevitAddin;

/// <summary>
/// What the pane shows for the attached document: the project the page opens (null: none), the
/// Reconnect card (with its <c>disconnectedProject</c> JSON), or the central-model card.
/// </summary>
public sealed record PaneProjectTarget(string? ProjectId, bool ShowsReconnectCard, bool ConnectedToCentral, string DisconnectedProjectJson)
{
    /// <summary>No project document: no project, no card.</summary>
    public static PaneProjectTarget None { get; } = new(null, false, false, "null");
}
