using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Maps each NestedStairShape member to its snake_case wire text. Read and Write list the same names, so a
/// new member needs an arm in each.
/// </summary>
internal sealed class NestedStairShapeJsonConverter : JsonConverter<NestedStairShape>
{
    public override NestedStairShape Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        string value = WireJson.ReadString(ref reader, nameof(NestedStairShape));
        // Matching is exact and case-sensitive; an unknown name throws instead of falling back.
        return value switch
        {
            "straight" => NestedStairShape.Straight,
            "l" => NestedStairShape.L,
            "double_l" => NestedStairShape.DoubleL,
            "u" => NestedStairShape.U,
            "winder_l" => NestedStairShape.WinderL,
            "winder_u" => NestedStairShape.WinderU,
            "spiral" => NestedStairShape.Spiral,
            "circular" => NestedStairShape.Circular,
            string other => throw WireJson.NoMember(nameof(NestedStairShape), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        NestedStairShape value,
        JsonSerializerOptions options)
    {
        // A value outside the named members, such as a cast integer, throws rather than being
        // written as a number.
        writer.WriteStringValue(value switch
        {
            NestedStairShape.Straight => "straight",
            NestedStairShape.L => "l",
            NestedStairShape.DoubleL => "double_l",
            NestedStairShape.U => "u",
            NestedStairShape.WinderL => "winder_l",
            NestedStairShape.WinderU => "winder_u",
            NestedStairShape.Spiral => "spiral",
            NestedStairShape.Circular => "circular",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
