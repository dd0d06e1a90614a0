using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Scalar string key/value pair.
/// </summary>
/// <remarks>
/// JSON shape is <c>{ "name": "...", "value": "..." }</c>.
/// </remarks>
public sealed record Parameter : WireEntityData
{
    /// <summary>
    /// The parameter name. Required.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// The parameter value as a string. Optional; omitted when null.
    /// </summary>
    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Value { get; init; }
}
