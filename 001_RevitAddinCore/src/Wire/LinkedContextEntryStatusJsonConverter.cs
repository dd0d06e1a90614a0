/*
 * Converts LinkedContextEntryStatus to and from the same five snake_case strings that
 * LinkedContextAckStatus uses, so entry and ack statuses share one wire vocabulary while remaining
 * separate enums.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class LinkedContextEntryStatusJsonConverter : JsonConverter<LinkedContextEntryStatus>
{
    public override LinkedContextEntryStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var name = WireJson.ReadString(ref reader, nameof(LinkedContextEntryStatus));
        // Strings are compared exactly, so only the five lowercase forms parse; anything else goes
        // to WireJson.NoMember, and a null name matches no arm, so the switch expression throws.
        return name switch
        {
            "loaded" => LinkedContextEntryStatus.Loaded,
            "not_loaded" => LinkedContextEntryStatus.NotLoaded,
            "not_conformal" => LinkedContextEntryStatus.NotConformal,
            "nested" => LinkedContextEntryStatus.Nested,
            "not_exported" => LinkedContextEntryStatus.NotExported,
            not null => throw WireJson.NoMember(nameof(LinkedContextEntryStatus), name),
        };
    }

    public override void Write(Utf8JsonWriter writer, LinkedContextEntryStatus value, JsonSerializerOptions options)
    {
        // A cast value outside the five named members throws instead of being emitted.
        writer.WriteStringValue(value switch
        {
            LinkedContextEntryStatus.Loaded => "loaded",
            LinkedContextEntryStatus.NotLoaded => "not_loaded",
            LinkedContextEntryStatus.NotConformal => "not_conformal",
            LinkedContextEntryStatus.Nested => "nested",
            LinkedContextEntryStatus.NotExported => "not_exported",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
