/*
 * Describes one type candidate as a category, family and type name; all three are required, so
 * JSON missing any of them fails to deserialize.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One pickable type candidate.
/// </summary>
public sealed record HostTypePickCandidate
{
    [JsonPropertyName("category")]
    public required string Category { get; init; }

    [JsonPropertyName("family")]
    public required string Family { get; init; }

    [JsonPropertyName("type_name")]
    public required string TypeName { get; init; }
}
