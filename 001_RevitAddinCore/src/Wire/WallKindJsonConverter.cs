using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Maps each WallKind member to its snake_case wire text. Read and Write list the same names, so a
/// new member needs an arm in each.
/// </summary>
internal sealed class WallKindJsonConverter : JsonConverter<WallKind>
{
    public override WallKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        string value = WireJson.ReadString(ref reader, nameof(WallKind));
        // Matching is exact and case-sensitive; an unknown name throws instead of falling back.
        return value switch
        {
            "basic" => WallKind.Basic,
            "stacked" => WallKind.Stacked,
            "curtain" => WallKind.Curtain,
            string other => throw WireJson.NoMember(nameof(WallKind), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        WallKind value,
        JsonSerializerOptions options)
    {
        // A value outside the named members, such as a cast integer, throws rather than being
        // written as a number.
        writer.WriteStringValue(value switch
        {
            WallKind.Basic => "basic",
            WallKind.Stacked => "stacked",
            WallKind.Curtain => "curtain",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
