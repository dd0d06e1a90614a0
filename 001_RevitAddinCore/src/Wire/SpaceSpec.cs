using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Specification of a space. Can be generated or from spatial code overrides.
/// </summary>
public sealed record SpaceSpec : WireEntityData
{
    /// <summary>
    /// Area of space. Catalog: Procedural.Space.Area.
    /// </summary>
    [JsonPropertyName("area")]
    public required Area Area { get; init; }

    /// <summary>
    /// Name of space. Catalog: Procedural.Space.Name.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Parameters for shape definition.
    /// </summary>
    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SpaceSpecParams? Params { get; init; }
}
