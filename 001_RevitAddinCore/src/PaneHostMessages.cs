namespace RevitAddin.Core;

/// <summary>
/// The host→page pane messages: switch_project and close_project. The
/// arguments are JSON fragments and are written into the message as they
/// stand.
/// </summary>
public static class PaneHostMessages
{
    /// <summary>
    /// `switch_project` carries the target project's id and name, the
    /// import offer, the saved state, the document's id and incarnation, and
    /// the disconnected project.
    /// </summary>
    public static string SwitchProject(string? projectIdJson, string projectNameJson,
        string importOfferJson,
        string savedStateJson = "null", string documentIdJson = "null",
        string disconnectedProjectJson = "null",
        string documentIncarnationJson = "null") =>
        "{\"kind\":\"switch_project\",\"projectId\":" + (projectIdJson ?? "null") + ","
        + "\"projectName\":" + projectNameJson + ","
        + "\"importOffer\":" + importOfferJson + ","
        + "\"savedState\":" + savedStateJson + ","
        + "\"documentId\":" + documentIdJson + ","
        + "\"documentIncarnation\":" + documentIncarnationJson + ","
        + "\"disconnectedProject\":" + disconnectedProjectJson + "}";

    /// <summary>`close_project` carries the closing project's id.</summary>
    public static string CloseProject(string projectIdJson) =>
        "{\"kind\":\"close_project\",\"projectId\":" + projectIdJson + "}";
}
