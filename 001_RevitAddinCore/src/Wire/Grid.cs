using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>AP043 Grid payload: a rectilinear grid framing an elevation, carrying its
/// ordered axes. The level it overlays lives in its <c>x.melberex.level</c> extension.</summary>
public sealed record Grid : WireEntityData, IHasIfcGlobalId
{
    /// <summary>
    /// Null omits the key; an empty list is still written as [].
    /// </summary>
    [JsonPropertyName("axes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GridAxis>? Axes { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Values stay raw JsonElement so any property type passes through unchanged.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }
}
