using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Wire meta-type. A named planar parametric space with an area, an optional
/// boundary polygon, an optional origin and optional shape parameters.
/// </summary>
/// <remarks>
/// <c>area</c> and <c>name</c> are required. <c>boundary</c>, <c>origin</c>
/// and <c>params</c> are optional and are omitted when null.
/// </remarks>
/// <seealso cref="PlacementPoint"/>
/// <seealso cref="Area"/>
/// <seealso cref="Polygon"/>
/// <seealso cref="SpaceShapeParams"/>
public sealed record ParametricSpace : WireEntityData
{
    /// <summary>
    /// Area descriptor for this space.
    /// </summary>
    [JsonPropertyName("area")]
    public required Area Area { get; init; }

    /// <summary>
    /// Optional explicit polygon boundary.
    /// </summary>
    [JsonPropertyName("boundary")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Polygon? Boundary { get; init; }

    /// <summary>
    /// Name handle for this space, used by downstream consumers to reference the space.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Origin of this space. Optional.
    /// </summary>
    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }

    /// <summary>
    /// Per-shape parameters. Optional.
    /// </summary>
    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SpaceShapeParams? Params { get; init; }
}
