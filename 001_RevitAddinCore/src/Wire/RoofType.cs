/*
 * Describes a roof type as a JSON wire record: an immutable sealed record derived from
 * WireEntityData, with nullable, init-only properties mapped to snake_case JSON names. Every
 * property carries a WhenWritingNull ignore condition. Serializing therefore drops any unset
 * property instead of writing null, and a deserialized payload may leave any of them absent.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

using RevitAddin.Core.Wire;
using static RevitAddin.Core.Wire.WireJson;

namespace RevitAddin.Core.Wire {
/// <summary>
/// As a record, instances compare by value, member by member. The dictionary properties join that
/// comparison through their own Equals, which for ordinary dictionaries is reference identity, so
/// two roof types holding equal but separate maps are unequal.
/// </summary>
public sealed record RoofType : WireEntityData {
        [JsonPropertyName("body_bounds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FamilyBodyBounds? BodyBounds { get; init; }

        [JsonPropertyName("category")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Category? Category { get; init; }

        [JsonPropertyName("depth")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length? Depth { get; init; }

        [JsonPropertyName("family")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Family { get; init; }

        [JsonPropertyName("family_kind")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FamilyKind { get; init; }

        [JsonPropertyName("height")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length? Height { get; init; }

        [JsonPropertyName("ifc_type_global_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? IfcTypeGlobalId { get; init; }

        [JsonPropertyName("mesh")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Mesh? Mesh { get; init; }

        [JsonPropertyName("name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Name { get; init; }

        [JsonPropertyName("parameters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, Parameter>? Parameters { get; init; }

        [JsonPropertyName("plan_bounds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FamilyPlanBounds? PlanBounds { get; init; }

        /// <summary>
        /// Inner values stay as raw JsonElement, so any JSON value, whether number, string, array
        /// or object, round-trips without a typed model. Callers must check ValueKind before
        /// reading one.
        /// </summary>
        [JsonPropertyName("property_sets")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

        [JsonPropertyName("sloped_glazing")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SlopedGlazing? SlopedGlazing { get; init; }

        [JsonPropertyName("structure")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MaterialLayerSet? Structure { get; init; }

        [JsonPropertyName("thickness")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length? Thickness { get; init; }

        [JsonPropertyName("type_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? TypeName { get; init; }

        [JsonPropertyName("width")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length? Width { get; init; }

    /// <summary>
    /// Leaves every property null, so a bare instance writes none of its own properties. Values
    /// come from object initializers or from the serializer through the init accessors.
    /// </summary>
    public RoofType()
    {
    }
}
}
