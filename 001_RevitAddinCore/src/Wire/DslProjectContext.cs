/*
 * Holds the project description that is exchanged as JSON. Every property is nullable and
 * init-only, so a DslProjectContext is built once with an object initializer or copied with a
 * with-expression, and as a record it compares by value. When System.Text.Json serializes it, each
 * property maps to a snake_case key and any property left null is dropped, so a partly filled
 * context writes only the keys that were set. On reading, keys absent from the JSON leave their
 * property null. The three enum-typed properties carry their own converters, which fix their
 * string spellings on the wire.
 */
namespace RevitAddin.Core.Wire
{
	#nullable enable
	using System.Text.Json;
	using System.Text.Json.Serialization;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Net.Http.Json;

	public sealed record DslProjectContext
	{
		/// <summary>
		/// Serialized as one of the lowercase strings handled by the enum's converter, so Office
		/// becomes "office"; a null value omits the key.
		/// </summary>
		[global::System.Text.Json.Serialization.JsonPropertyName("building_type")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public global::RevitAddin.Core.Wire.DslProjectContextBuildingType? BuildingType { get; init; }
	
		[global::System.Text.Json.Serialization.JsonPropertyName("city")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public string? City { get; init; }
	
		/// <summary>
		/// Written with the hyphenated spellings of its converter, so IVHT becomes "IV-HT".
		/// </summary>
		[global::System.Text.Json.Serialization.JsonPropertyName("construction_type")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public global::RevitAddin.Core.Wire.DslProjectContextConstructionType? ConstructionType { get; init; }
	
		[global::System.Text.Json.Serialization.JsonPropertyName("country")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public string? Country { get; init; }
	
		/// <summary>
		/// Stored and written as whatever double the caller supplies; this record itself does not
		/// limit it to a latitude range.
		/// </summary>
		[global::System.Text.Json.Serialization.JsonPropertyName("latitude")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public double? Latitude { get; init; }
	
		[global::System.Text.Json.Serialization.JsonPropertyName("longitude")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public double? Longitude { get; init; }
	
		[global::System.Text.Json.Serialization.JsonPropertyName("occupancy_class")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public string? OccupancyClass { get; init; }
	
		[global::System.Text.Json.Serialization.JsonPropertyName("postal_code")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public string? PostalCode { get; init; }
	
		[global::System.Text.Json.Serialization.JsonPropertyName("project_name")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public string? ProjectName { get; init; }
	
		[global::System.Text.Json.Serialization.JsonPropertyName("project_status")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public global::RevitAddin.Core.Wire.DslProjectContextProjectStatus? ProjectStatus { get; init; }
	
		[global::System.Text.Json.Serialization.JsonPropertyName("region")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public string? Region { get; init; }
	
		/// <summary>
		/// Has three states on the wire: true, false, or no key at all when null, so a reader can
		/// tell "not sprinklered" from "not stated".
		/// </summary>
		[global::System.Text.Json.Serialization.JsonPropertyName("sprinklered")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public bool? Sprinklered { get; init; }
	
		/// <summary>
		/// A nested object serialized by its own type's rules; when it is null, the whole
		/// survey_frame key is left out.
		/// </summary>
		[global::System.Text.Json.Serialization.JsonPropertyName("survey_frame")]
		[global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
		public global::RevitAddin.Core.Wire.SurveyFrame? SurveyFrame { get; init; }
	}
}
