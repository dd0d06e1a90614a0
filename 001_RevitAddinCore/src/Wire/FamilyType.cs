namespace RevitAddin.Core.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Represents a family type in the current Revit document.
/// </summary>
public sealed record FamilyType : WireEntityData
{
    /// <summary>
    /// Gets the body bounding-box.
    /// </summary>
    [JsonPropertyName("body_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyBodyBounds? BodyBounds { get; init; }

    /// <summary>
    /// Gets the Revit category.
    /// </summary>
    [JsonPropertyName("category")]
    public required Category Category { get; init; }

    /// <summary>
    /// Gets the preferred body depth.
    /// </summary>
    [JsonPropertyName("depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Depth { get; init; }

    /// <summary>
    /// Gets the owning family name.
    /// </summary>
    [JsonPropertyName("family")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Family { get; init; }

    /// <summary>
    /// Gets the owning family kind.
    /// </summary>
    [JsonPropertyName("family_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyKind { get; init; }

    /// <summary>
    /// Gets the height dimension.
    /// </summary>
    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    /// <summary>
    /// Gets the IFC GlobalId of the type, if known.
    /// </summary>
    [JsonPropertyName("ifc_type_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcTypeGlobalId { get; init; }

    /// <summary>
    /// Gets the type mesh.
    /// </summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>
    /// Gets the type name.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Gets the type parameters.
    /// </summary>
    [JsonPropertyName("parameters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, Parameter>? Parameters { get; init; }

    /// <summary>
    /// Gets a plan-view bounding-box.
    /// </summary>
    [JsonPropertyName("plan_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyPlanBounds? PlanBounds { get; init; }

    /// <summary>
    /// Gets IFC property sets grouped by pset name and property name.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets
    {
        // Each value is a raw JsonElement, so a property of any JSON kind (string, number,
        // boolean, array or object) passes through without being mapped to a .NET type. The outer
        // key is the pset name and the inner key is the property name. A null dictionary leaves
        // "property_sets" out of the JSON, while an empty one is still written as {}.
        get;
        // Only the outer dictionary is init-only. What the inner dictionaries and elements hold
        // depends on the instances passed in.
        init;
    }

    /// <summary>
    /// Gets the IFC type name, if known.
    /// </summary>
    [JsonPropertyName("type_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TypeName { get; init; }

    /// <summary>
    /// Gets the width dimension.
    /// </summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
