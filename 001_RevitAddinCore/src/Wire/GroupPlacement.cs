using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A group placement entity. The add-in reads none of its members; OmitAuthor is typed, and the
/// rest of the object is kept as it came so it is written back unchanged.
/// </summary>
public sealed record GroupPlacement : WireEntityData
{
    [JsonPropertyName("omit_author")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GroupPlacementOmitAuthor? OmitAuthor { get; init; }

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
