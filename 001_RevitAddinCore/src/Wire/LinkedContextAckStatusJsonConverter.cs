/*
 * Converts LinkedContextAckStatus to and from snake_case JSON strings, one fixed string per
 * member, using the same strings as LinkedContextEntryStatus.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class LinkedContextAckStatusJsonConverter : JsonConverter<LinkedContextAckStatus>
{
    public override LinkedContextAckStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var name = WireJson.ReadString(ref reader, nameof(LinkedContextAckStatus));
        // Multiword members map to snake_case, so NotConformal is read from "not_conformal"; any
        // other text, including "NotConformal", goes to WireJson.NoMember, and a null name matches
        // no arm, so the switch expression throws.
        return name switch
        {
            "loaded" => LinkedContextAckStatus.Loaded,
            "not_loaded" => LinkedContextAckStatus.NotLoaded,
            "not_conformal" => LinkedContextAckStatus.NotConformal,
            "nested" => LinkedContextAckStatus.Nested,
            "not_exported" => LinkedContextAckStatus.NotExported,
            not null => throw WireJson.NoMember(nameof(LinkedContextAckStatus), name),
        };
    }

    public override void Write(Utf8JsonWriter writer, LinkedContextAckStatus value, JsonSerializerOptions options)
    {
        // An undefined numeric value cast to the enum throws ArgumentOutOfRangeException instead
        // of being written.
        writer.WriteStringValue(value switch
        {
            LinkedContextAckStatus.Loaded => "loaded",
            LinkedContextAckStatus.NotLoaded => "not_loaded",
            LinkedContextAckStatus.NotConformal => "not_conformal",
            LinkedContextAckStatus.Nested => "nested",
            LinkedContextAckStatus.NotExported => "not_exported",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
