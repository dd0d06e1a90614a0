using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The document a live session is bound to: requests from the pane act on the active document only
/// while it is that session's document, and, when they name a document incarnation, only while it is
/// the session's incarnation.
/// </summary>
internal static class RevitSessionDocument
{
    /// <summary>The active document when the session is bound to it and the payload names no other incarnation; else null.</summary>
    internal static Document? Resolve(Document? active, ReverseSession? session, JsonElement payload)
    {
        if (active is null || session is null || !Matches(session, active))
            return null;
        string? named = payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("documentIncarnation", out JsonElement incarnation)
            && incarnation.ValueKind == JsonValueKind.String
                ? incarnation.GetString()
                : null;
        return named is null || string.Equals(named, session.DocumentIncarnation, StringComparison.Ordinal)
            ? active
            : null;
    }

    /// <summary>True when the session was started on this very (still open) document.</summary>
    internal static bool Matches(ReverseSession session, Document document) =>
        session.SessionDocument is Document bound && bound.IsValidObject && bound.Equals(document);

    /// <summary>The host's version and the title of the active document (empty with none open).</summary>
    internal static HostInfo ReadHostInfo(string revitVersion, Document? active, ReverseSession? session, JsonElement payload) =>
        new(revitVersion, (session is null ? null : Resolve(active, session, payload))?.Title ?? active?.Title ?? string.Empty);
}
