using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Shop-drawing template for a door kind.</summary>
public sealed record DoorType : WireEntityData
{
    /// <summary>Axis-aligned bounding box of the encoded solid body.</summary>
    [JsonPropertyName("body_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyBodyBounds? BodyBounds { get; init; }

    /// <summary>Revit category name the type is drawn under.</summary>
    [JsonPropertyName("category")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Category Category { get; init; } = default!;

    /// <summary>Unhosted wall thickness. · INVARIANT: ≥ 0.</summary>
    [JsonPropertyName("depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Depth { get; init; }

    /// <summary>Revit family name.</summary>
    [JsonPropertyName("family")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Family { get; init; }

    /// <summary>Host-native family metadata.</summary>
    [JsonPropertyName("family_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyKind { get; init; }

    /// <summary>Unhosted wall height. · INVARIANT: ≥ 0.</summary>
    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    /// <summary>IFC type GlobalId carried on `ifc_type_global_id` type parameters.</summary>
    [JsonPropertyName("ifc_type_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcTypeGlobalId { get; init; }

    /// <summary>Revit door category.</summary>
    [JsonPropertyName("kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DoorKind? Kind { get; init; }

    /// <summary>Material used when no layered wall type is present.</summary>
    [JsonPropertyName("material_ref")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IMaterialOrMaterialLayerSet? MaterialRef { get; init; }

    /// <summary>Encoded solid body mesh. Omitted only when the type has no body or when exchange omits reconstructed solids.</summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh Mesh { get; init; } = default!;

    /// <summary>Optional instance name.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>Revit panel operation for door layouts when populated by the host.</summary>
    [JsonPropertyName("operation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DoorPanelOperation? Operation { get; init; }

    /// <summary>Number of door panels.</summary>
    [JsonPropertyName("panel_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? PanelCount { get; init; }

    /// <summary>Host type parameters keyed by parameter name.</summary>
    [JsonPropertyName("parameters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, Parameter>? Parameters { get; init; }

    /// <summary>Axis-aligned bounding box of native plan curves.</summary>
    [JsonPropertyName("plan_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyPlanBounds? PlanBounds { get; init; }

    /// <summary>Property sets keyed by pset name then property name.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>Revit type name.</summary>
    [JsonPropertyName("type_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TypeName { get; init; }

    /// <summary>Unhosted wall width when the host provides it. · INVARIANT: ≥ 0.</summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }
}
