using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>The <c>grants</c> descriptor a live Melberex server sends at the end of the
/// handshake it originates (after receipt, before popping anything): the entitlement
/// flags (<c>ifc_preview</c>), the attachment ceiling (<c>attachment_max_bytes</c>,
/// <c>attachment_extensions</c>), the catalog rail (<c>max_view</c>, <c>max_effort</c>,
/// <c>default_effort</c>), and the support/off-ramp links. Everything is always present
/// on this frame, except the buy-credits link and the client-update and benchmark
/// diagnostics which are omitted when null.</summary>
public sealed record GrantsFrame
{
    /// <summary>
    /// Omitted when null, and left null when absent on read; WhenWritingNull governs writing only.
    /// </summary>
    [JsonPropertyName("addin_payload_sha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AddinPayloadSha256 { get; init; }

    [JsonPropertyName("attachment_extensions")]
    public required IReadOnlyList<string> AttachmentExtensions { get; init; }

    /// <summary>
    /// A long so ceilings past 2 GiB fit: 3 GiB is 3221225472, above Int32.MaxValue.
    /// </summary>
    [JsonPropertyName("attachment_max_bytes")]
    public required long AttachmentMaxBytes { get; init; }

    /// <summary>
    /// A null map drops the key, but an empty map is still written as {}.
    /// </summary>
    [JsonPropertyName("benchmark_capabilities")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, bool>? BenchmarkCapabilities { get; init; }

    /// <summary>
    /// Required even though false is the default: with the required modifier, System.Text.Json
    /// fails deserialization when the key is absent instead of reading false.
    /// </summary>
    [JsonPropertyName("benchmark_capture")]
    public required bool BenchmarkCapture { get; init; }

    [JsonPropertyName("benchmark_protocol")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BenchmarkProtocol { get; init; }

    [JsonPropertyName("buy_credits_url")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BuyCreditsUrl { get; init; }

    [JsonPropertyName("client_update_url")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientUpdateUrl { get; init; }

    /// <summary>
    /// Effort and view levels travel as plain strings; nothing here checks that default_effort lies
    /// within max_effort.
    /// </summary>
    [JsonPropertyName("default_effort")]
    public required string DefaultEffort { get; init; }

    [JsonPropertyName("ifc_preview")]
    public required bool IfcPreview { get; init; }

    [JsonPropertyName("max_effort")]
    public required string MaxEffort { get; init; }

    [JsonPropertyName("max_view")]
    public required string MaxView { get; init; }

    [JsonPropertyName("server_revision")]
    public required string ServerRevision { get; init; }

    [JsonPropertyName("server_version")]
    public required string ServerVersion { get; init; }

    [JsonPropertyName("speaks_dsl")]
    public required bool SpeaksDsl { get; init; }

    [JsonPropertyName("storage_is_ephemeral")]
    public required bool StorageIsEphemeral { get; init; }

    [JsonPropertyName("support_contact")]
    public required string SupportContact { get; init; }

    [JsonPropertyName("user_facing_model_history")]
    public required bool UserFacingModelHistory { get; init; }

    [JsonPropertyName("wire_schema_sha256")]
    public required string WireSchemaSha256 { get; init; }
}
