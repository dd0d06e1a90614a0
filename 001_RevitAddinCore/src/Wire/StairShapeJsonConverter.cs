/*
 * Converts the StairShape enum to and from lowercase snake_case JSON strings, for example DoubleL
 * to "double_l" and back. Read and Write each hold the full eight-member mapping, so both switches
 * must change together when a shape is added.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class StairShapeJsonConverter : JsonConverter<StairShape>
{
    public override StairShape Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // The "StairShape" argument names the expected type for WireJson.ReadString.
        string value = WireJson.ReadString(ref reader, "StairShape");
        // Matching is exact and case-sensitive: "Straight" or "L" reaches the last arm and throws
        // the exception built by WireJson.NoMember.
        return value switch
        {
            "straight" => StairShape.Straight,
            "l" => StairShape.L,
            "double_l" => StairShape.DoubleL,
            "u" => StairShape.U,
            "winder_l" => StairShape.WinderL,
            "winder_u" => StairShape.WinderU,
            "spiral" => StairShape.Spiral,
            "circular" => StairShape.Circular,
            string other => throw WireJson.NoMember(nameof(StairShape), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        StairShape value,
        JsonSerializerOptions options)
    {
        // An enum value outside the eight named members, such as one cast from an integer, hits
        // the discard arm and throws ArgumentOutOfRangeException instead of writing a string.
        writer.WriteStringValue(value switch
        {
            StairShape.Straight => "straight",
            StairShape.L => "l",
            StairShape.DoubleL => "double_l",
            StairShape.U => "u",
            StairShape.WinderL => "winder_l",
            StairShape.WinderU => "winder_u",
            StairShape.Spiral => "spiral",
            StairShape.Circular => "circular",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
