using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Catalog entry extension for MEP family types.</summary>
public sealed record MepFamilyData : WireEntityData
{
    /// <summary>Connectors the placed part exposes, in the family's own numbering.</summary>
    [JsonPropertyName("connectors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Connector>? Connectors { get; init; }

    /// <summary>What the part is physically.</summary>
    [JsonPropertyName("part_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MepPartType? PartType { get; init; }

    /// <summary>The family's system classification, if the family sets one.</summary>
    [JsonPropertyName("system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemName { get; init; }
}
