using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Maps each WallJoinType member to its snake_case wire text. Read and Write list the same names, so a
/// new member needs an arm in each.
/// </summary>
internal sealed class WallJoinTypeJsonConverter : JsonConverter<WallJoinType>
{
    public override WallJoinType Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        string value = WireJson.ReadString(ref reader, nameof(WallJoinType));
        // Matching is exact and case-sensitive; an unknown name throws instead of falling back.
        return value switch
        {
            "butt" => WallJoinType.Butt,
            "miter" => WallJoinType.Miter,
            "squareoff" => WallJoinType.Squareoff,
            string other => throw WireJson.NoMember(nameof(WallJoinType), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        WallJoinType value,
        JsonSerializerOptions options)
    {
        // A value outside the named members, such as a cast integer, throws rather than being
        // written as a number.
        writer.WriteStringValue(value switch
        {
            WallJoinType.Butt => "butt",
            WallJoinType.Miter => "miter",
            WallJoinType.Squareoff => "squareoff",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
