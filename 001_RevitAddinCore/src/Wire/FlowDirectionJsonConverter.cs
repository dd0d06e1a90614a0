using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Maps each FlowDirection member to its snake_case wire text. Read and Write list the same names, so a
/// new member needs an arm in each.
/// </summary>
internal sealed class FlowDirectionJsonConverter : JsonConverter<FlowDirection>
{
    public override FlowDirection Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        string value = WireJson.ReadString(ref reader, nameof(FlowDirection));
        // Matching is exact and case-sensitive; an unknown name throws instead of falling back.
        return value switch
        {
            "in" => FlowDirection.In,
            "out" => FlowDirection.Out,
            "bidirectional" => FlowDirection.Bidirectional,
            string other => throw WireJson.NoMember(nameof(FlowDirection), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        FlowDirection value,
        JsonSerializerOptions options)
    {
        // A value outside the named members, such as a cast integer, throws rather than being
        // written as a number.
        writer.WriteStringValue(value switch
        {
            FlowDirection.In => "in",
            FlowDirection.Out => "out",
            FlowDirection.Bidirectional => "bidirectional",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
