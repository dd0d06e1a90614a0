/*
 * Maps LevelKind values to and from fixed lowercase JSON strings, one string per member, so the
 * wire form does not depend on enum member names or numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class LevelKindJsonConverter : JsonConverter<LevelKind>
{
    public override LevelKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var name = WireJson.ReadString(ref reader, nameof(LevelKind));
        // Matching is exact and case-sensitive, so "Roof" is rejected through WireJson.NoMember; a
        // null name matches no arm, and the switch expression itself throws.
        return name switch
        {
            "unstated" => LevelKind.Unstated,
            "basement" => LevelKind.Basement,
            "ground" => LevelKind.Ground,
            "floor" => LevelKind.Floor,
            "roof" => LevelKind.Roof,
            "mezzanine" => LevelKind.Mezzanine,
            not null => throw WireJson.NoMember(nameof(LevelKind), name),
        };
    }

    public override void Write(Utf8JsonWriter writer, LevelKind value, JsonSerializerOptions options)
    {
        // Any value that is not one of the six named members throws, so nothing is written.
        writer.WriteStringValue(value switch
        {
            LevelKind.Unstated => "unstated",
            LevelKind.Basement => "basement",
            LevelKind.Ground => "ground",
            LevelKind.Floor => "floor",
            LevelKind.Roof => "roof",
            LevelKind.Mezzanine => "mezzanine",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
