/*
 * Shapes one log record for JSON: the timestamp, level and message template are required, while
 * the exception details, source and property map are written only when set.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record FeedbackLogEntry
{
    [JsonPropertyName("at")]
    public required string At { get; init; }

    /// <summary>
    /// Stack frames are kept as plain strings, so the record holds no exception object.
    /// </summary>
    [JsonPropertyName("exception_frames")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ExceptionFrames { get; init; }

    [JsonPropertyName("exception_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExceptionType { get; init; }

    [JsonPropertyName("level")]
    public required string Level { get; init; }

    /// <summary>
    /// Values are strings, so any other kind of value has to be converted before it is stored here.
    /// </summary>
    [JsonPropertyName("properties")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? Properties { get; init; }

    [JsonPropertyName("source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }

    [JsonPropertyName("template")]
    public required string Template { get; init; }
}
