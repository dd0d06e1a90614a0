using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The one document the pane's live session was established for. A bridge request acts on a
/// document only through here: the active document, when it is the session's own and the request
/// names that session (and that incarnation of the document) where it names one.
/// </summary>
internal static class RevitSessionDocument
{
    /// <summary>True when <paramref name="document"/> is the open document the session was established for.</summary>
    public static bool Matches(ReverseSession session, Document document)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(document);
        return session.SessionDocument is Document bound && bound.IsValidObject && ReferenceEquals(bound, document);
    }

    /// <summary>
    /// The document <paramref name="payload"/> may act on, or null: no session, another document
    /// active, or a request naming another session (<c>session_id</c>) or another incarnation of the
    /// document (<c>document_incarnation</c>).
    /// </summary>
    public static Document? Resolve(Document? active, ReverseSession? session, JsonElement payload)
    {
        if (active is null || session is null || !Matches(session, active)) return null;
        if (StringProperty(payload, "session_id") is { } sessionId && sessionId != session.SessionId) return null;
        if (StringProperty(payload, "document_incarnation") is { } incarnation && incarnation != session.DocumentIncarnation) return null;
        return active;
    }

    /// <summary>
    /// The host facts the page asked for: the Revit version and the title of the session's
    /// document when the request resolves to it (empty otherwise: the session holds no other).
    /// </summary>
    public static HostInfo ReadHostInfo(string revitVersion, Document? active, ReverseSession? session, JsonElement payload) =>
        new(revitVersion, Resolve(active, session, payload)?.Title ?? "");

    private static string? StringProperty(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
