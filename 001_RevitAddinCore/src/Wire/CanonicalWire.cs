using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Boolean parameter with a default, an optional sweep, documentation and an optional value.
/// </summary>
public sealed record BoolParam
{
    /// <summary>
    /// Because this is required, a payload without "default" fails to deserialize instead of
    /// yielding false.
    /// </summary>
    [JsonPropertyName("default")] public required bool Default { get; init; }
    [JsonPropertyName("default_sweep")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Sweep? DefaultSweep { get; init; }
    [JsonPropertyName("doc")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Doc { get; init; }
    /// <summary>
    /// Null is left out of the output, so an unset value and an explicit false stay distinct on the
    /// wire.
    /// </summary>
    [JsonPropertyName("value")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Value { get; init; }
}

/// <summary>
/// Curved edge: start and end points plus the midpoint on the arc.
/// </summary>
public sealed record BoundedArcSegment
{
    /// <summary>
    /// Properties are written in declaration order, so reordering these lines changes the emitted
    /// JSON text.
    /// </summary>
    [JsonPropertyName("end")] public required Point End { get; init; }
    [JsonPropertyName("midpoint")] public required Point Midpoint { get; init; }
    [JsonPropertyName("start")] public required Point Start { get; init; }
}

/// <summary>
/// Building element in wire format.
/// </summary>
public sealed record Building : WireEntityData
{
    [JsonPropertyName("floor_height")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Length? FloorHeight { get; init; }
    [JsonPropertyName("floors")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long? Floors { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    /// <summary>
    /// This is required even when there are no spaces; an empty list is written as [].
    /// </summary>
    [JsonPropertyName("program")] public required IReadOnlyList<SpaceSpec> Program { get; init; }
    [JsonPropertyName("site")] public required SiteBoundary Site { get; init; }
}

/// <summary>
/// Building record in wire format: footprint, name, optional IFC GlobalId and property sets.
/// </summary>
public sealed record BuildingRecord : WireEntityData, IHasIfcGlobalId
{
    [JsonPropertyName("footprint")] public required Polygon Footprint { get; init; }
    [JsonPropertyName("ifc_global_id")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? IfcGlobalId { get; init; }
    [JsonPropertyName("fennora_element_uid")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? FennoRaElementUid { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    /// <summary>
    /// Maps set name to property name to a raw JSON value, so each value keeps its own JSON kind
    /// (number, string, object).
    /// </summary>
    [JsonPropertyName("property_sets")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets { get; init; }
}
