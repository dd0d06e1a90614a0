using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

// ── ElevatorType ─────────────────────────────────────────────────────────────

/// <summary>
/// A baked <c>ElevatorType</c> element (the elevator type itself, not a placed elevator instance).
/// <see cref="PropertySets"/> is kept in raw JSON-element form.
/// </summary>
public sealed record ElevatorType : WireEntityData
{
	/// <summary>The body bounds of the family.</summary>
	[JsonPropertyName("body_bounds")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public FamilyBodyBounds? BodyBounds { get; init; }

	/// <summary>The category.</summary>
	[JsonPropertyName("category")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Category? Category { get; init; }

	/// <summary>The depth.</summary>
	[JsonPropertyName("depth")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Length? Depth { get; init; }

	/// <summary>The family name.</summary>
	[JsonPropertyName("family")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Family { get; init; }

	/// <summary>The family kind.</summary>
	[JsonPropertyName("family_kind")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? FamilyKind { get; init; }

	/// <summary>The height.</summary>
	[JsonPropertyName("height")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Length? Height { get; init; }

	/// <summary>The IFC type's global id.</summary>
	[JsonPropertyName("ifc_type_global_id")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? IfcTypeGlobalId { get; init; }

	/// <summary>The mesh.</summary>
	[JsonPropertyName("mesh")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Mesh? Mesh { get; init; }

	/// <summary>The name.</summary>
	[JsonPropertyName("name")]
	public required string Name { get; init; }

	/// <summary>The parameters, keyed by name.</summary>
	[JsonPropertyName("parameters")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyDictionary<string, Parameter>? Parameters { get; init; }

	/// <summary>The plan bounds of the family.</summary>
	[JsonPropertyName("plan_bounds")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public FamilyPlanBounds? PlanBounds { get; init; }

	/// <summary>The property sets, as raw JSON elements keyed by set and property name.</summary>
	[JsonPropertyName("property_sets")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

	/// <summary>The type name.</summary>
	[JsonPropertyName("type_name")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? TypeName { get; init; }

	/// <summary>The width.</summary>
	[JsonPropertyName("width")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public Length? Width { get; init; }
}
