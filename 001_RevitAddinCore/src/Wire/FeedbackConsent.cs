namespace RevitAddin.Core.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Represents add-in-side diagnostic payload options selected by the user for one submission.
/// </summary>
public sealed record FeedbackConsent
{
    /// <summary>
    /// Gets a value indicating whether the user consented to recent logs.
    /// </summary>
    [JsonPropertyName("logs")]
    public required bool Logs { get; init; }

    /// <summary>
    /// Gets a value indicating whether the user consented to attaching a screenshot.
    /// </summary>
    [JsonPropertyName("screenshot")]
    public required bool Screenshot { get; init; }
}
