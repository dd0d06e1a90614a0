using System.Globalization;
using System.Text.Json;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The pane's reading of a document's binding: which project the page opens, and when the
/// Reconnect card stands instead (a disconnected document, or one whose stored state cannot be
/// read, with no reconnect request of its own pending).
/// </summary>
public static class PaneProjectBinding
{
    public static PaneProjectTarget Decide(
        ProjectBindingData? stamp,
        string? documentKey,
        string documentTitle,
        DocumentProjectMemory memory,
        ReconnectRequest? reconnect,
        bool connectedToCentral,
        StoredProjectProblem? storedProjectProblem)
    {
        ArgumentNullException.ThrowIfNull(memory);
        // A model connected to its central file takes no project at all; its card wins.
        if (connectedToCentral) return new PaneProjectTarget(null, false, true, "null");
        var admitted = reconnect?.Names(documentKey) == true;
        if (admitted)
        {
            // A pending reconnect asks the page for the previous project, or for none (the page
            // offers a new one).
            var asked = reconnect!.Target == ReconnectTarget.Previous && !reconnect.RecoversStoredState ? reconnect.ProjectId : null;
            return new PaneProjectTarget(asked, false, false, "null");
        }
        if (ShowsReconnectCard(stamp, admitted: false) || storedProjectProblem is not null)
            return new PaneProjectTarget(null, true, false, DisconnectedProjectJson(stamp, documentTitle));
        return new PaneProjectTarget(memory.Resolve(documentKey, stamp?.BoundProjectId), false, false, "null");
    }

    /// <summary>A disconnected stamp shows the Reconnect card unless a reconnect request for the document stands.</summary>
    public static bool ShowsReconnectCard(ProjectBindingData? stamp, bool admitted) =>
        stamp is { State: ProjectBindingState.Unbound } && !admitted;

    /// <summary>True when the card the pane posted no longer matches what the stamp now shows.</summary>
    public static bool NeedsRepost(bool postedReconnectCard, ProjectBindingData? stamp, bool admitted) =>
        postedReconnectCard != ShowsReconnectCard(stamp, admitted);

    /// <summary>
    /// The project whose session ends as the Reconnect card appears: the pane's current project,
    /// only while it is the accepted binding's and the stamp still names it; otherwise none.
    /// </summary>
    public static string? SessionToEndForReconnectCard(string? currentProjectId, string? acceptedBoundProjectId, ProjectBindingData? stamp) =>
        !string.IsNullOrEmpty(currentProjectId)
        && string.Equals(currentProjectId, acceptedBoundProjectId, StringComparison.Ordinal)
        && (stamp is null || string.Equals(stamp.ProjectId, currentProjectId, StringComparison.Ordinal))
            ? currentProjectId
            : null;

    private static string DisconnectedProjectJson(ProjectBindingData? stamp, string documentTitle) =>
        JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["projectId"] = stamp?.ProjectId,
            ["docTitle"] = documentTitle,
            ["disconnectedAt"] = stamp?.UnboundAt?.ToString("O", CultureInfo.InvariantCulture),
        });
}
