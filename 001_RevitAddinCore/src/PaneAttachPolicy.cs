namespace RevitAddin.Core;

/// <summary>
/// What the pane window does when the active document changes.
/// </summary>
public enum PaneAttachMode
{
    /// <summary>
    /// The window already shows the expected document.
    /// </summary>
    NoOp,

    /// <summary>
    /// No Lanlafen page is open, so the switch starts one.
    /// </summary>
    Navigate,

    /// <summary>
    /// A Lanlafen page is open, so the window switches through its message
    /// contract.
    /// </summary>
    PostSwitch,
}

/// <summary>
/// The pane's document and project attach decisions.
/// </summary>
public static class PaneAttachPolicy
{
    /// <summary>
    /// True when a report for <paramref name="activeDocKey"/> should attach:
    /// some document is identified and it is not the one already attached.
    /// </summary>
    public static bool ShouldReattach(string? activeDocKey, string? attachedDocKey)
        => !string.IsNullOrEmpty(activeDocKey) && activeDocKey != attachedDocKey;

    /// <summary>A blank stamp is no stamp.</summary>
    public static string? NormalizeStamp(string? stamp)
        => string.IsNullOrWhiteSpace(stamp) ? null : stamp;

    /// <summary>
    /// Whether a switch to <paramref name="newProjectId"/> invalidates the
    /// project-scoped server state. Only two known ids that differ count as a
    /// switch; an unknown id on either side leaves the state alone.
    /// </summary>
    public static bool ShouldResetForProjectChange(string? currentProjectId, string? newProjectId)
        => !string.IsNullOrEmpty(currentProjectId)
            && !string.IsNullOrEmpty(newProjectId)
            && !string.Equals(currentProjectId, newProjectId, StringComparison.Ordinal);

    /// <summary>
    /// The document's attach decision over its project stamp and the
    /// reported project id.
    /// </summary>
    public static ProjectAttachAction DecideProjectAttach(
        string? stampedProjectId, string? reportedProjectId,
        bool alreadyAskedToSwitch,
        bool documentIsUnbound = false, bool reconnectRequested = false,
        string? claimRefusedProjectId = null, bool connectedToCentral = false)
    {
        // A document connected to central is refused before any project
        // logic runs, whether or not it carries a stamp.
        if (connectedToCentral) return ProjectAttachAction.RefuseConnectedToCentral;

        // An unbound document binds only on an explicit reconnect request.
        if (documentIsUnbound)
            return reconnectRequested ? ProjectAttachAction.Bind : ProjectAttachAction.StayUnbound;

        // A whitespace-only stamp or report is treated as absent.
        string? stamped = NormalizeStamp(stampedProjectId);
        string? reported = NormalizeStamp(reportedProjectId);
        // A missing stamp or a missing report binds as is. Only two known ids that differ
        // ordinally go further, so "P1" and "p1" count as different projects.
        if (stamped is null || reported is null || string.Equals(stamped, reported, StringComparison.Ordinal))
            return ProjectAttachAction.Bind;

        // The server refused this stamped id's claim, so the document binds
        // as a new design. A refusal for another id stays inert.
        if (string.Equals(stamped, NormalizeStamp(claimRefusedProjectId), StringComparison.Ordinal))
            return ProjectAttachAction.BindNewDesignForCopy;

        // The first disagreement asks to switch to the stamped project. Once that ask has been
        // recorded and passed in as alreadyAskedToSwitch, the document rebinds to the reported
        // project instead.
        return alreadyAskedToSwitch
            ? ProjectAttachAction.RebindToReported
            : ProjectAttachAction.SwitchToStamp;
    }

    /// <summary>
    /// The once-per-project-per-document memo key for the switch request:
    /// the same stamped project in a different document is a different
    /// answer, so the document is part of the key.
    /// </summary>
    public static string SwitchRequestKey(string? documentKey, string? stampedProjectId)
        => (string.IsNullOrEmpty(documentKey) ? "(none)" : documentKey) + "@" + NormalizeStamp(stampedProjectId);

    /// <summary>
    /// Whether a memo key composed by <see cref="SwitchRequestKey"/> belongs
    /// to <paramref name="documentKey"/>.
    /// </summary>
    public static bool SwitchRequestKeyNames(string? switchRequestKey, string? documentKey)
        => !string.IsNullOrEmpty(switchRequestKey)
        && !string.IsNullOrEmpty(documentKey)
        && switchRequestKey.StartsWith(documentKey + "@", StringComparison.Ordinal);

    /// <summary>
    /// Whether the reported project may be written to the document's stamp:
    /// after a rebind to the reported project
    /// (<see cref="ProjectAttachAction.RebindToReported"/>), for a new design
    /// (<see cref="ProjectAttachAction.BindNewDesignForCopy"/>), or on a
    /// <see cref="ProjectAttachAction.Bind"/> of a document with no stamp yet.
    /// Every other decision never writes.
    /// </summary>
    public static bool ReportWritesStamp(ProjectAttachAction action, string? stampedProjectId)
        => action switch
        {
            ProjectAttachAction.RebindToReported => true,
            ProjectAttachAction.BindNewDesignForCopy => true,
            ProjectAttachAction.Bind => NormalizeStamp(stampedProjectId) is null,
            _ => false,
        };

    /// <summary>
    /// Whether the report waits for write authority: the document is
    /// stampable, its write hold is not <see cref="DocumentWriteHold.Denied"/>,
    /// and the decision writes the stamp.
    /// </summary>
    public static bool ReportAwaitsWriteAuthority(ProjectAttachAction action, string? stampedProjectId,
        bool stampable, DocumentWriteHold hold)
        => stampable && hold != DocumentWriteHold.Denied
            && ReportWritesStamp(action, stampedProjectId);

    /// <summary>
    /// Whether the service's session belongs to a different project than the
    /// one owned by the document. True only for two known ids that disagree.
    /// </summary>
    public static bool SessionBelongsToADifferentProject(string? ownedProjectId, string? sessionProjectId)
        => !string.IsNullOrEmpty(ownedProjectId)
            && !string.IsNullOrEmpty(sessionProjectId)
            && !string.Equals(ownedProjectId, sessionProjectId, StringComparison.Ordinal);

    /// <summary>
    /// Whether a document key names a saved document: only saved documents
    /// get a <c>path:</c> key from <see cref="DocumentKey"/>.
    /// </summary>
    public static bool DocumentKeyIsSaved(string? documentKey)
        => documentKey?.StartsWith("path:", StringComparison.Ordinal) == true;

    /// <summary>
    /// The document's path when it is a rooted file path (drive or UNC) or a
    /// scheme:// document; null for anything else, including a relative name.
    /// </summary>
    public static string? SavedPath(string? pathName)
        => pathName is not null && IsRootedOrCloudPath(pathName) ? pathName : null;

    /// <summary>
    /// Whether the path is a drive path, a UNC path, or a scheme:// document.
    /// Plain relative names are excluded.
    /// </summary>
    private static bool IsRootedOrCloudPath(string path)
    {
        // A drive path needs a letter, a colon and a separator, as in "C:\a.rvt". The
        // drive-relative "C:a.rvt" is rejected.
        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '/' or '\\')
            return true;
        // UNC paths are accepted with either slash style.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return true;
        // The check requires a position above 0, so at least one character must come before "://".
        // A string that starts with "://" is not accepted.
        return path.IndexOf("://", StringComparison.Ordinal) > 0;
    }

    /// <summary>
    /// Whether a document closing removes its project session: an attached
    /// document always does, an unattached one only when its project differs
    /// from the attached document's.
    /// </summary>
    public static bool ClosesProjectSession(bool closingIsAttached, string? closingProjectId, string? attachedProjectId)
        => closingIsAttached || !string.Equals(closingProjectId, attachedProjectId, StringComparison.Ordinal);

    /// <summary>The key to attach a document with, or null while it is
    /// unknowable. A saved document keys by its path; any other keys by its
    /// non-blank stable document id and creation guid.</summary>
    public static string? DocumentKey(string? pathName, string? stableDocumentId, string? creationGuid = null)
    {
        // The path takes priority over the ids, so the same document gets a different key once it
        // is saved or saved under a new path.
        if (SavedPath(pathName) is string saved) return "path:" + saved;
        string?[] identityParts = [stableDocumentId, creationGuid];
        // Blank parts are dropped. Id "A" with a blank guid gives "doc:A", and both present give
        // "doc:A:G".
        var parts = identityParts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!).ToArray();
        // With both parts blank there is nothing stable to key by, so the key stays unknown.
        return parts.Length == 0 ? null : "doc:" + string.Join(":", parts);
    }

    /// <summary>The document key without a path, for calls outside document
    /// sessions.</summary>
    public static string? SaveInvariantDocumentKey(string? stableDocumentId, string? creationGuid)
        => DocumentKey(null, stableDocumentId, creationGuid);

    /// <summary>The attach decision: a window already showing the expected
    /// document is left alone; otherwise an open page switches through its
    /// messages and a missing page is navigated to.</summary>
    public static PaneAttachMode Decide(bool widgetPageOpen, string? activeDocKey, string? attachedDocKey)
    {
        // An empty active key is also NoOp, even when no page is open.
        if (!ShouldReattach(activeDocKey, attachedDocKey)) return PaneAttachMode.NoOp;
        // An open page is switched by message rather than reloaded.
        return widgetPageOpen ? PaneAttachMode.PostSwitch : PaneAttachMode.Navigate;
    }
}
