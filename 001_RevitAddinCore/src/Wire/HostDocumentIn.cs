using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Host-owned active-document scope declared in a hello; identity only, not a submission
/// gate.</summary>
/// <param name="DocumentId">Stable UniqueId-backed document identity.</param>
/// <param name="HostKind">Non-empty host application identity.</param>
/// <param name="Path">Current absolute path when one exists; otherwise absent.</param>
/// <param name="PreviousPath">Prior non-null path when the host knows it.</param>
public sealed record HostDocumentIn
{
    /// <summary>
    /// Required only means the key must be present; an empty string still deserializes.
    /// </summary>
    [JsonPropertyName("document_id")]
    public required string DocumentId { get; init; }

    [JsonPropertyName("host_kind")]
    public required string HostKind { get; init; }

    /// <summary>
    /// A null path is omitted, never written as "path": null.
    /// </summary>
    [JsonPropertyName("path"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Path { get; init; }

    [JsonPropertyName("previous_path"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreviousPath { get; init; }
}

/// <summary>Unconditional host acknowledgement and advisory current-state outcome. It is not a
/// replayability gate.</summary>
/// <param name="Provisional">True while the host is still waiting for bounded completion to prove
/// its document identity.</param>
/// <param name="Outcome">The advisory outcome reported for the declared document.</param>
public sealed record HostDocumentAck
{
    /// <summary>
    /// A free-form string, so any outcome value deserializes without a fixed set to check against.
    /// </summary>
    [JsonPropertyName("outcome")]
    public required string Outcome { get; init; }

    /// <summary>
    /// Required, so a missing key fails deserialization rather than defaulting to false.
    /// </summary>
    [JsonPropertyName("provisional")]
    public required bool Provisional { get; init; }
}
