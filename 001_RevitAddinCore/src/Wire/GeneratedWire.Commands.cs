using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A single request shape covers both adding and modifying an element; a null ElementId means add.
/// Optional members that are null are left out when written. Kind is required, so System.Text.Json
/// rejects a payload without it. This record does not derive from WireEntityData and has no tag in
/// Parse.
/// </summary>
public sealed record AddedElementSpec
{
    /// <summary> Existing element to modify; omit when adding. </summary>
    [JsonPropertyName("element_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ElementId { get; init; }

    /// <summary> Targeted parameter values: name to typed string value.
    /// For value-typed levels, e.g. {"dimensions/height": {"value": 3.048}}. </summary>
    [JsonPropertyName("fields")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, System.Text.Json.JsonElement>? Fields { get; init; }

    /// <summary> Deterministic IFC GlobalId; omitted for uuid4 mint. </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary> Authored element class (contract §4.0 minting table). </summary>
    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    /// <summary> Schedule-grouping tag in the add-links log; authoring metadata,
    /// not an engine input. </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
}
