using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Typed ``EntityData["SightLines"]`` view. Each ``RecommendedLine``'s
/// source / target ``toposolid_id`` joins to ``Features["Toposolids"]`` by
/// ``entity_id``.</summary>
/// <remarks>wire-contracts ref:
/// d5ffd1c56c098077ec93eed7c0f27295122cc262</remarks>
public sealed record Sightlines : WireEntityData
{
    /// <summary>Reject-marker BoolParam (``default-override``). Dormant until a writer emits the marker.</summary>
    [JsonPropertyName("dismissed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BoolParam? Dismissed { get; init; }

    /// <summary>Authored sill-height FloatParam (``default-override``, ``unit="ft"``).</summary>
    [JsonPropertyName("sill_height"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FloatParam? SillHeight { get; init; }
}
