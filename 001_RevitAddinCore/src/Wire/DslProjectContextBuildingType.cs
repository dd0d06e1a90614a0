/*
 * Defines the set of building types and the JSON converter tied to it by the JsonConverter
 * attribute, so every serialization of the enum goes through Read and Write, whether it appears
 * alone or as a nullable property. Each member maps to exactly one lowercase string, and Read and
 * Write hold the same six pairs, so a value that is written and read back comes out unchanged.
 * Adding a member needs a case in both switches.
 */
namespace RevitAddin.Core.Wire
{
	#nullable enable
	using System;
	using System.Collections.Frozen;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Runtime.CompilerServices;
	using System.Text.Json;
	using System.Text.Json.Serialization;

	[JsonConverter(typeof(global::RevitAddin.Core.Wire.DslProjectContextBuildingTypeJsonConverter))]
	public enum DslProjectContextBuildingType
	{
		/// <summary>
		/// Residential is declared first, so it is the enum's default value 0 and is what an unset
		/// non-nullable field would write.
		/// </summary>
		Residential,
		Office,
		Retail,
		Mixed,
		Industrial,
		Unspecified
	}

	internal sealed class DslProjectContextBuildingTypeJsonConverter : global::System.Text.Json.Serialization.JsonConverter<global::RevitAddin.Core.Wire.DslProjectContextBuildingType>
	{
		public override global::RevitAddin.Core.Wire.DslProjectContextBuildingType Read(ref global::System.Text.Json.Utf8JsonReader reader, global::System.Type typeToConvert, global::System.Text.Json.JsonSerializerOptions options)
		{
			// ReadString takes the reader and the type name. The string it returns is matched
			// below by exact, case-sensitive comparison, so "Office" reaches the fallback and
			// NoMember's exception is thrown.
			var value = global::RevitAddin.Core.Wire.WireJson.ReadString(ref reader, $"DslProjectContextBuildingType");
			
			return value switch
			{
				"residential" => global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Residential,
				"office" => global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Office,
				"retail" => global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Retail,
				"mixed" => global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Mixed,
				"industrial" => global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Industrial,
				"unspecified" => global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Unspecified,
				_ => throw global::RevitAddin.Core.Wire.WireJson.NoMember("DslProjectContextBuildingType", value),
			};
		}
	
		public override void Write(global::System.Text.Json.Utf8JsonWriter writer, global::RevitAddin.Core.Wire.DslProjectContextBuildingType value, global::System.Text.Json.JsonSerializerOptions options)
		{
			switch (value)
			{
				case global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Residential:
					writer.WriteStringValue("residential");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Office:
					writer.WriteStringValue("office");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Retail:
					writer.WriteStringValue("retail");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Mixed:
					writer.WriteStringValue("mixed");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Industrial:
					writer.WriteStringValue("industrial");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextBuildingType.Unspecified:
					writer.WriteStringValue("unspecified");
					break;
				// Reached only by a value outside the six members, such as
				// (DslProjectContextBuildingType)42. It throws instead of writing nothing.
				default:
					throw new global::System.ArgumentOutOfRangeException(nameof(value), value, null);
			};
		}
	}
}
