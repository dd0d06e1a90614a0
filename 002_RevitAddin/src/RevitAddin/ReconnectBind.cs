using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// What a session report means for a pending reconnect when the attacher binds it: whether the
/// captures held for the old design are dropped, and whether synchronization resumes.
/// </summary>
/// <param name="Reconnects">The report answers the document's reconnect request and binds it.</param>
/// <param name="DiscardsHeldCaptures">
/// The reconnect goes to a new project: edits held for the previous design are not posted into it.
/// </param>
/// <param name="ResumesSync">A disconnected document is bound again, so its synchronization resumes.</param>
public sealed record ReconnectBind(bool Reconnects, bool DiscardsHeldCaptures, bool ResumesSync)
{
    public static ReconnectBind None { get; } = new(false, false, false);

    /// <summary>The attach actions that bind the document to the reported project.</summary>
    public static bool Binds(ProjectAttachAction action) => action is ProjectAttachAction.Bind
        or ProjectAttachAction.BindNewDesignForCopy or ProjectAttachAction.RebindToReported
        or ProjectAttachAction.GiveUpSwitch or ProjectAttachAction.OpenClaimed;

    public static ReconnectBind Of(ReconnectRequest? request, string? documentKey, ProjectAttachAction action,
        bool disconnected, string projectId)
    {
        if (request is null || !request.Admits(documentKey, projectId) || !Binds(action)) return None;
        var toNewProject = !string.Equals(projectId, request.ProjectId, StringComparison.Ordinal);
        return new ReconnectBind(true, toNewProject, disconnected);
    }
}
