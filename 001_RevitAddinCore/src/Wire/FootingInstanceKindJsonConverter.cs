using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

// Custom JSON converters for wire enums whose variants have declared wire literals.
// Each converter switches over the enum and routes to the declared wire literal.

internal sealed class FootingInstanceKindJsonConverter : JsonConverter<FootingInstanceKind>
{
    /// <summary>
    /// Matching is exact and case-sensitive: "Pad" or "pile-cap" throws, as does any string outside
    /// the three literals.
    /// </summary>
    public override FootingInstanceKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, nameof(FootingInstanceKind)) switch
        {
            "pad" => FootingInstanceKind.Pad,
            "strip" => FootingInstanceKind.Strip,
            "pile_cap" => FootingInstanceKind.PileCap,
            string other => throw WireJson.NoMember(nameof(FootingInstanceKind), other),
        };

    /// <summary>
    /// An enum value with no named arm, such as a cast integer, throws instead of being written. A
    /// new member needs an arm here and in Read.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, FootingInstanceKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            FootingInstanceKind.Pad => "pad",
            FootingInstanceKind.Strip => "strip",
            FootingInstanceKind.PileCap => "pile_cap",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
}
