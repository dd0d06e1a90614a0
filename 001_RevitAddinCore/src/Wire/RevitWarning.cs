/*
 * Defines the JSON wire shape of a Revit warnings report: an event envelope wraps a payload, and
 * the payload holds one row per failure with counts, examples and finding keys. Members marked
 * required must be present when deserializing, and nullable members marked WhenWritingNull are
 * left out of the output when they are null.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

public sealed record RevitWarningsPayload
{
    [JsonPropertyName("base_hash")]
    public required string BaseHash { get; init; }

    [JsonPropertyName("committed")]
    public required bool Committed { get; init; }

    [JsonPropertyName("omitted_occurrences")]
    public required long OmittedOccurrences { get; init; }

    /// <summary>
    /// Optional: when null, the related_error_keys key is dropped from the output entirely rather
    /// than written as a JSON null.
    /// </summary>
    [JsonPropertyName("related_error_keys")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? RelatedErrorKeys { get; init; }

    [JsonPropertyName("report_id")]
    public required string ReportId { get; init; }

    [JsonPropertyName("rows")]
    public required IReadOnlyList<RevitWarningRow> Rows { get; init; }
}

public sealed record RevitWarningRow
{
    [JsonPropertyName("count")]
    public required long Count { get; init; }

    [JsonPropertyName("description")]
    public required string Description { get; init; }

    [JsonPropertyName("examples")]
    public required IReadOnlyList<RevitWarningExample> Examples { get; init; }

    [JsonPropertyName("exceptions")]
    public required IReadOnlyList<string> Exceptions { get; init; }

    [JsonPropertyName("failure_id")]
    public required string FailureId { get; init; }

    [JsonPropertyName("finding_keys")]
    public required IReadOnlyList<string> FindingKeys { get; init; }

    [JsonPropertyName("resolved_count")]
    public required long ResolvedCount { get; init; }

    /// <summary>
    /// Not required, so a row read from JSON with no severity field keeps the initializer value
    /// LOW.
    /// </summary>
    [JsonPropertyName("severity")]
    public string Severity { get; init; } = "LOW";
}

public sealed record RevitWarningsEvent : IEvent
{
    [JsonPropertyName("actor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Actor { get; init; }

    [JsonPropertyName("base_hash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseHash { get; init; }

    [JsonPropertyName("payload")]
    public required RevitWarningsPayload Payload { get; init; }

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("source_project_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceProjectId { get; init; }

    /// <summary>
    /// Defaults to revit_warnings, but because it has a public init setter, a type value in
    /// incoming JSON replaces the default.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "revit_warnings";

    /// <summary>
    /// Collects any JSON properties not mapped above when reading and writes them back when
    /// serializing, so unknown envelope fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
