/*
 * Defines the twelve construction types and the converter that spells them on the wire with a
 * hyphen between the numeral and the letter suffix. C# identifiers cannot contain that hyphen,
 * which is why the members are named without it. The JsonConverter attribute ties the converter to
 * the enum, so it handles the enum wherever it is serialized, including the nullable
 * ConstructionType property. Read and Write carry the same twelve pairs, so a round trip returns
 * the member it started from.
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

	[JsonConverter(typeof(global::RevitAddin.Core.Wire.DslProjectContextConstructionTypeJsonConverter))]
	public enum DslProjectContextConstructionType
	{
		/// <summary>
		/// Members follow declaration order from IA = 0 to VB = 11. The converter never writes
		/// these numbers, only the strings, so reordering would change which member is the default
		/// value but not the JSON.
		/// </summary>
		IA,
		IB,
		IIA,
		IIB,
		IIIA,
		IIIB,
		IVA,
		IVB,
		IVC,
		/// <summary>
		/// The only member with a two-letter suffix: it is written as "IV-HT", and neither "IV-H"
		/// nor "IVHT" read from JSON matches any pattern.
		/// </summary>
		IVHT,
		VA,
		VB
	}

	internal sealed class DslProjectContextConstructionTypeJsonConverter : global::System.Text.Json.Serialization.JsonConverter<global::RevitAddin.Core.Wire.DslProjectContextConstructionType>
	{
		public override global::RevitAddin.Core.Wire.DslProjectContextConstructionType Read(ref global::System.Text.Json.Utf8JsonReader reader, global::System.Type typeToConvert, global::System.Text.Json.JsonSerializerOptions options)
		{
			// The returned string must match one of the patterns exactly, hyphen and case
			// included. For example, "II-B" yields IIB, while "II-b" or "IIB" fall through to the
			// NoMember exception.
			var value = global::RevitAddin.Core.Wire.WireJson.ReadString(ref reader, $"DslProjectContextConstructionType");
			
			return value switch
			{
				"I-A" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IA,
				"I-B" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IB,
				"II-A" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IIA,
				"II-B" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IIB,
				"III-A" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IIIA,
				"III-B" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IIIB,
				"IV-A" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IVA,
				"IV-B" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IVB,
				"IV-C" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IVC,
				"IV-HT" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IVHT,
				"V-A" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.VA,
				"V-B" => global::RevitAddin.Core.Wire.DslProjectContextConstructionType.VB,
				_ => throw global::RevitAddin.Core.Wire.WireJson.NoMember("DslProjectContextConstructionType", value),
			};
		}
	
		public override void Write(global::System.Text.Json.Utf8JsonWriter writer, global::RevitAddin.Core.Wire.DslProjectContextConstructionType value, global::System.Text.Json.JsonSerializerOptions options)
		{
			switch (value)
			{
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IA:
					writer.WriteStringValue("I-A");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IB:
					writer.WriteStringValue("I-B");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IIA:
					writer.WriteStringValue("II-A");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IIB:
					writer.WriteStringValue("II-B");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IIIA:
					writer.WriteStringValue("III-A");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IIIB:
					writer.WriteStringValue("III-B");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IVA:
					writer.WriteStringValue("IV-A");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IVB:
					writer.WriteStringValue("IV-B");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IVC:
					writer.WriteStringValue("IV-C");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.IVHT:
					writer.WriteStringValue("IV-HT");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.VA:
					writer.WriteStringValue("V-A");
					break;
				case global::RevitAddin.Core.Wire.DslProjectContextConstructionType.VB:
					writer.WriteStringValue("V-B");
					break;
				// Only a value cast from a number outside 0 to 11 gets here, and it throws rather
				// than writing an invalid token.
				default:
					throw new global::System.ArgumentOutOfRangeException(nameof(value), value, null);
			};
		}
	}
}
