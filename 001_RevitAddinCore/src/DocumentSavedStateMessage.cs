using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// Builds the set_document_saved_state message, or its payload alone, from a saved-state reading.
/// </summary>
public static class DocumentSavedStateMessage
{
    public const string Kind = "set_document_saved_state";

    /// <summary>The host tag of the Revit add-in.</summary>
    public const string RevitHost = "revit";

    public static string Build(DocumentSavedObservation observation,
        string? documentIncarnation, string? host) =>
        JsonSerializer.Serialize(new
        {
            kind = Kind,
            payload = Payload(observation, documentIncarnation, host),
        });

    /// <summary>The payload alone, for an event that carries its own kind; the whole
    /// message is <see cref="Build"/>.</summary>
    public static string BuildPayload(DocumentSavedObservation observation,
        string? documentIncarnation, string? host) =>
        JsonSerializer.Serialize(Payload(observation, documentIncarnation, host));

    /// <summary>
    /// Any state other than the three named ones, including SaveUnconfirmed, is sent as
    /// "save_unconfirmed". A null incarnation or host is written as JSON null.
    /// </summary>
    private static object Payload(DocumentSavedObservation observation,
        string? documentIncarnation, string? host) => new
        {
            state = observation.State switch
            {
                DocumentSaveState.NeverSaved => "never_saved",
                DocumentSaveState.NotSaved => "not_saved",
                DocumentSaveState.SavedLocally => "saved_locally",
                _ => "save_unconfirmed",
            },
            sequence = observation.Sequence,
            fennora_applied_after_save = observation.FennoRaAppliedSinceSave,
            settled_after_save = observation.SettledAfterSave,
            document_incarnation = documentIncarnation,
            host,
        };
}

/// <summary>
/// One capture of a document's saved state, stamped with the incarnation and document key
/// its channel answers to, that the caller can re-check and discard rather than send once
/// its answer is no longer the one the document would give.
/// </summary>
/// <remarks>
/// Ownership is decided by the address captured with the answer.
/// </remarks>
public sealed record DocumentSavedStatePush(
    string? DocumentIncarnation, string DocumentKey,
    DocumentSavedObservation Observation, string Host)
{
    /// <summary>Captures the cache's present reading for a document under the given
    /// address.</summary>
    public static DocumentSavedStatePush Capture(
        DocumentSavedStateCache cache, string? documentIncarnation, string documentKey, string host)
    {
        // IsCurrent re-runs this capture and compares the two records by value, so the push goes
        // stale when the sequence, state or incarnation differs.
        System.ArgumentNullException.ThrowIfNull(cache);

        return new(documentIncarnation, documentKey, cache.Read(documentKey), host);
    }

    /// <summary>
    /// This is built from the captured observation on each access, not from the cache's present
    /// reading.
    /// </summary>
    public string PayloadJson => DocumentSavedStateMessage.BuildPayload(Observation, DocumentIncarnation, Host);

    /// <summary>The whole message, already bound to <c>kind</c> and this push's own
    /// address.</summary>
    public string MessageJson => DocumentSavedStateMessage.Build(Observation, DocumentIncarnation, Host);

    /// <summary>
    /// Whether this push still matches what a capture under the same address would give now.
    /// </summary>
    public bool IsCurrent(DocumentSavedStateCache cache, string? documentIncarnation, string documentKey) =>
        this == Capture(cache, documentIncarnation, documentKey, Host);
}
