/*
 * Maps DoorKind to and from the lowercase JSON strings "door" and "gate". Reading matches these
 * spellings exactly and reports any other string through WireJson.NoMember.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class DoorKindJsonConverter : JsonConverter<DoorKind>
{
    public override DoorKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, nameof(DoorKind)) switch
        {
            "door" => DoorKind.Door,
            "gate" => DoorKind.Gate,
            { } value => throw WireJson.NoMember(nameof(DoorKind), value),
        };

    /// <summary>
    /// Values outside the two named members, such as an integer cast to DoorKind, throw instead of
    /// writing a string.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DoorKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            DoorKind.Door => "door",
            DoorKind.Gate => "gate",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
}
