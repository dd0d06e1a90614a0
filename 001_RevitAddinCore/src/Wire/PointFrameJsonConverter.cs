/*
 * Maps PointFrame to and from the JSON strings "local" and "world"; any other string read, or any
 * other enum value written, throws.
 */
namespace RevitAddin.Core.Wire;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class PointFrameJsonConverter : JsonConverter<PointFrame> {
    public override PointFrame Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    ) {
        // Matching is exact and case-sensitive, so "World" falls to the last arm and throws.
        var value = WireJson.ReadString(ref reader, nameof(PointFrame));
        return value switch {
            "local" => PointFrame.Local,
            "world" => PointFrame.World,
            { } => throw WireJson.NoMember(nameof(PointFrame), value),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        PointFrame value,
        JsonSerializerOptions options
    ) {
        // An integer cast to PointFrame with no named member throws before anything is written.
        writer.WriteStringValue(
            value switch {
                PointFrame.Local => "local",
                PointFrame.World => "world",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
            }
        );
    }
}
