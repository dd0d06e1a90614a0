/*
 * Describes a covering family type as a JSON object with snake_case keys. Only Category and Name
 * are required and written on every serialization. Every other property is optional and left out
 * of the output when null, so on the wire a null value and a missing key look the same. As a
 * sealed record with init-only properties, an instance is filled once through an object
 * initializer and uses record equality.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
    public sealed record CoveringFamilyTypeWire
    {
        [JsonPropertyName("body_bounds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FamilyBodyBounds? BodyBounds { get; init; }

        /// <summary>
        /// Required and carries no ignore condition, so the "category" key appears in every
        /// serialized object.
        /// </summary>
        [JsonPropertyName("category")]
        public required Category Category { get; init; }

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

        /// <summary>
        /// Like Category, required and written unconditionally, so every object initializer has to
        /// set it.
        /// </summary>
        [JsonPropertyName("name")]
        public required string Name { get; init; }

        /// <summary>
        /// A null dictionary drops the "parameters" key entirely, while an empty dictionary is
        /// still written as {}.
        /// </summary>
        [JsonPropertyName("parameters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, Parameter>? Parameters { get; init; }

        [JsonPropertyName("plan_bounds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FamilyPlanBounds? PlanBounds { get; init; }

        /// <summary>
        /// Two-level string-keyed map whose leaf values stay as raw JsonElement, so any JSON shape
        /// passes through without a typed model.
        /// </summary>
        [JsonPropertyName("property_sets")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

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
    }
}
