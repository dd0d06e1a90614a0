/*
 * Defines the three project statuses and the converter, attached by the JsonConverter attribute,
 * that writes them as lowercase strings and reads back only those exact strings. A status missing
 * from either switch would break round trips, because Write would throw
 * ArgumentOutOfRangeException and Read would throw NoMember's exception.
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

	[JsonConverter(typeof(global::RevitAddin.Core.Wire.DslProjectContextProjectStatusJsonConverter))]
	public enum DslProjectContextProjectStatus
	{
		/// <summary>
		/// New is declared first and so is the default value 0; a non-nullable field that is never
		/// set would serialize as "new".
		/// </summary>
		New,
		Alteration,
		Existing
	}

	internal sealed class DslProjectContextProjectStatusJsonConverter : global::System.Text.Json.Serialization.JsonConverter<global::RevitAddin.Core.Wire.DslProjectContextProjectStatus>
	{
		public override global::RevitAddin.Core.Wire.DslProjectContextProjectStatus Read(ref global::System.Text.Json.Utf8JsonReader reader, global::System.Type typeToConvert, global::System.Text.Json.JsonSerializerOptions options)
		{
			var value = global::RevitAddin.Core.Wire.WireJson.ReadString(ref reader, $"DslProjectContextProjectStatus");
			
			// Matching is exact, so "New" or "ALTERATION" throw, while "existing" gives Existing.
			return value switch
			{
				"new" => global::RevitAddin.Core.Wire.DslProjectContextProjectStatus.New,
				"alteration" => global::RevitAddin.Core.Wire.DslProjectContextProjectStatus.Alteration,
				"existing" => global::RevitAddin.Core.Wire.DslProjectContextProjectStatus.Existing,
				_ => throw global::RevitAddin.Core.Wire.WireJson.NoMember("DslProjectContextProjectStatus", value),
			};
		}
	
		public override void Write(global::System.Text.Json.Utf8JsonWriter writer, global::RevitAddin.Core.Wire.DslProjectContextProjectStatus value, global::System.Text.Json.JsonSerializerOptions options)
		{
			switch (value)
			{
				case global::RevitAddin.Core.Wire.DslProjectContextProjectStatus.New:
					writer.WriteStringValue("new");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextProjectStatus.Alteration:
					writer.WriteStringValue("alteration");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextProjectStatus.Existing:
					writer.WriteStringValue("existing");
					break;
				default:
					// Reached only by a numeric cast outside 0 to 2.
					throw new global::System.ArgumentOutOfRangeException(nameof(value), value, null);
			};
		}
	}
}
