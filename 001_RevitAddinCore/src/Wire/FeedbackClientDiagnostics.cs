namespace RevitAddin.Core.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Represents an optional plugin-local diagnostic bundle.
/// </summary>
public sealed record FeedbackClientDiagnostics
{
    /// <summary>
    /// Gets the add-in version.
    /// </summary>
    [JsonPropertyName("addin_version")]
    public required string AddinVersion { get; init; }

    /// <summary>
    /// Gets capture failures that did not prevent feedback submission.
    /// </summary>
    [JsonPropertyName("capture_errors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? CaptureErrors { get; init; }

    /// <summary>
    /// Gets the capture timestamp.
    /// </summary>
    [JsonPropertyName("captured_at")]
    public required string CapturedAt { get; init; }

    /// <summary>
    /// Gets the user's consent selections.
    /// </summary>
    [JsonPropertyName("consent")]
    public required FeedbackConsent Consent { get; init; }

    /// <summary>
    /// Gets document metadata when a Revit document was active.
    /// </summary>
    [JsonPropertyName("document")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FeedbackHostDocument? Document { get; init; }

    /// <summary>
    /// Gets the host name.
    /// </summary>
    [JsonPropertyName("host")]
    public required string Host { get; init; }

    /// <summary>
    /// Gets the host version.
    /// </summary>
    [JsonPropertyName("host_version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostVersion { get; init; }

    /// <summary>
    /// Gets the last operation.
    /// </summary>
    [JsonPropertyName("last_operation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FeedbackOperation? LastOperation { get; init; }

    /// <summary>
    /// Gets how the user opened the feedback dialog.
    /// </summary>
    [JsonPropertyName("origin")]
    public required FeedbackClientDiagnosticsOrigin Origin { get; init; }

    /// <summary>
    /// Gets the add-in process snapshot.
    /// </summary>
    [JsonPropertyName("process")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FeedbackHostProcess? Process { get; init; }

    /// <summary>
    /// Gets recent local log entries.
    /// </summary>
    [JsonPropertyName("recent_log")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<FeedbackLogEntry>? RecentLog { get; init; }
}
