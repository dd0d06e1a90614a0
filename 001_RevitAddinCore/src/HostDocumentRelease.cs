namespace RevitAddin.Core;

public sealed record HostDocumentRelease(
    string Service,
    string ProjectId,
    string DocumentId,
    string? Path)
{
    /// <summary>
    /// Returns no releases when the service key is null, the project id is blank or whitespace, or
    /// the document id is empty.
    /// </summary>
    public static IReadOnlyList<HostDocumentRelease> For(
        string serviceBaseUrl, string projectId, string documentId,
        bool savedFromAnUnsavedFile, params string?[] claimedPaths)
    {
        ArgumentNullException.ThrowIfNull(claimedPaths);
        var service = ServiceOrigin.Key(serviceBaseUrl);
        if (service == null || string.IsNullOrWhiteSpace(projectId) || string.IsNullOrEmpty(documentId))
            return [];
        // Paths that SavedPath maps to null are dropped, and duplicates are removed by ordinal
        // comparison, so each distinct path gets one release.
        var paths = claimedPaths.Select(PaneAttachPolicy.SavedPath).OfType<string>()
            .Distinct(StringComparer.Ordinal);
        // A model saved for the first time was claimed without a path. Release that claim too,
        // or it still holds a project whose document is no longer there.
        return (savedFromAnUnsavedFile ? paths.Append(null) : paths)
            .Select(path => new HostDocumentRelease(service, projectId, documentId, path))
            .ToArray();
    }

    public string Where => Path ?? "this model as it was before its first save";

    /// <summary>
    /// All four fields must match exactly. A null Path matches only a null path.
    /// </summary>
    public bool Names(string service, string projectId, string documentId, string? path) =>
        Service == service && ProjectId == projectId && DocumentId == documentId && Path == path;
}
