#nullable enable
using FluentValidation;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RevitAddin.Core.Wire
{
    public sealed record CeilingType : WireEntityData, IEquatable<CeilingType>
    {
        [JsonPropertyName(@"body_bounds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FamilyBodyBounds BodyBounds { get; init; }

        [JsonPropertyName(@"category")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Category Category { get; init; }

        [JsonPropertyName(@"depth")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length Depth { get; init; }

        [JsonPropertyName(@"family")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Family { get; init; }

        [JsonPropertyName(@"family_kind")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string FamilyKind { get; init; }

        [JsonPropertyName(@"height")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length Height { get; init; }

        [JsonPropertyName(@"ifc_type_global_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string IfcTypeGlobalId { get; init; }

        [JsonPropertyName(@"mesh")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Mesh Mesh { get; init; }

        [JsonPropertyName(@"name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Name { get; init; }

        [JsonPropertyName(@"parameters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, Parameter> Parameters { get; init; }

        [JsonPropertyName(@"plan_bounds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FamilyPlanBounds PlanBounds { get; init; }

        [JsonPropertyName(@"property_sets")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> PropertySets { get; init; }

        [JsonPropertyName(@"structure")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MaterialLayerSet Structure { get; init; }

        [JsonPropertyName(@"thickness")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length Thickness { get; init; }

        [JsonPropertyName(@"type_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string TypeName { get; init; }

        [JsonPropertyName(@"width")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Length Width { get; init; }
    }
    public sealed record CircularProfile : WireEntityData, IProfile, IRectangularProfileOrCircularProfileOrPolygonProfile, IEquatable<CircularProfile>
    {
        public CircularProfile()
        : base()
        {
            this.Kind = "circular";
        }

        [JsonPropertyName(@"kind")]
        public string Kind { get; init; }

        [JsonPropertyName(@"radius")]
        public required double Radius { get; init; }
    }
    public sealed record CirculationSlabVoid : WireEntityData, IEquatable<CirculationSlabVoid>
    {
        [JsonPropertyName(@"level")]
        public required Level Level { get; init; }

        [JsonPropertyName(@"profile")]
        public required Polygon Profile { get; init; }

        [JsonPropertyName(@"slab_name")]
        public required string SlabName { get; init; }

        [JsonPropertyName(@"slab_thickness")]
        public required Length SlabThickness { get; init; }
    }
    public sealed record Color : IEquatable<Color>
    {
        [JsonPropertyName(@"blue")]
        public required long Blue { get; init; }

        [JsonPropertyName(@"green")]
        public required long Green { get; init; }

        [JsonPropertyName(@"red")]
        public required long Red { get; init; }
    }
}
#nullable restore
