using System;
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The viewer's <c>disconnected_project</c> message: the project that was disconnected,
/// the document's title, and when it was unbound.
///
/// The document name is advisory rather than identifying: the user sees which of several
/// open models asked to reconnect.
/// </summary>
public static class DisconnectedProjectMessage
{
    /// <summary>
    /// A null title or time is written as JSON null. The property names are the wire names, so
    /// renaming them changes the message.
    /// </summary>
    public static string BuildPayload(string projectId, string? docTitle, DateTimeOffset? unboundAt) =>
        JsonSerializer.Serialize(new { project_id = projectId, doc_title = docTitle, unbound_at = unboundAt });
}
