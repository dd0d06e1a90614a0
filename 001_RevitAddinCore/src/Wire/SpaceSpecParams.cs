using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Parameters for space shape definition.
/// </summary>
public sealed record SpaceSpecParams : WireEntityData
{
    /// <summary>
    /// Ratio of width to height. Catalog: Procedural.SpaceSpec.AspectRatio.
    /// </summary>
    [JsonPropertyName("aspect_ratio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FloatParam? AspectRatio { get; init; }
}
