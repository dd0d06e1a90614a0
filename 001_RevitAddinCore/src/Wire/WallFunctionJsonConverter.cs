/*
 * Converts the WallFunction enum to and from snake_case JSON strings, mapping each of the six
 * members both ways, for example CoreShaft to "core_shaft".
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class WallFunctionJsonConverter : JsonConverter<WallFunction>
{
    /// <summary>
    /// Matching is exact, so "Core_Shaft" or an unlisted value such as "parapet" raises the
    /// WireJson.NoMember exception rather than falling back to a member.
    /// </summary>
    public override WallFunction Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, "WallFunction") switch
        {
            "interior" => WallFunction.Interior,
            "exterior" => WallFunction.Exterior,
            "foundation" => WallFunction.Foundation,
            "retaining" => WallFunction.Retaining,
            "soffit" => WallFunction.Soffit,
            "core_shaft" => WallFunction.CoreShaft,
            string other => throw WireJson.NoMember("WallFunction", other),
        };

    /// <summary>
    /// Writes the strings Read accepts. A WallFunction value outside the six named members throws
    /// ArgumentOutOfRangeException, so no raw number reaches the output.
    /// </summary>
    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        WallFunction value,
        System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            WallFunction.Interior => "interior",
            WallFunction.Exterior => "exterior",
            WallFunction.Foundation => "foundation",
            WallFunction.Retaining => "retaining",
            WallFunction.Soffit => "soffit",
            WallFunction.CoreShaft => "core_shaft",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
}
