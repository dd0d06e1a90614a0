using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// A forward-synced element in wire form. <c>Kind</c> names the element's kind;
/// <c>Fields</c> carries its kind-specific payload.
/// </summary>
public sealed record ElementSpec(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("ifc_global_id")] string IfcGlobalId,
    [property: JsonPropertyName("fields")] IReadOnlyDictionary<string, object?> Fields,
    [property: JsonPropertyName("element_id")] long ElementId = 0);
