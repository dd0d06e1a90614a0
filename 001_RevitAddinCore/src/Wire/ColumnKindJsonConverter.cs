/*
 * Converts ColumnKind to and from the lowercase JSON strings "structural" and "architectural", and
 * throws on any other string when reading or any other enum value when writing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Custom converter for <see cref="ColumnKind"/> — writes lowercase JSON values
/// (<c>"structural"</c>, <c>"architectural"</c>).
/// </summary>
internal sealed class ColumnKindJsonConverter : JsonConverter<ColumnKind>
{
    /// <inheritdoc />
    public override ColumnKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var raw = WireJson.ReadString(ref reader, "ColumnKind");
        // Matching is case-sensitive, so "Structural" reaches the { } arm and throws the
        // WireJson.NoMember error.
        return raw switch
        {
            "structural" => ColumnKind.Structural,
            "architectural" => ColumnKind.Architectural,
            { } => throw WireJson.NoMember("ColumnKind", raw),
        };
    }

    /// <inheritdoc />
    public override void Write(
        Utf8JsonWriter writer,
        ColumnKind value,
        JsonSerializerOptions options)
    {
        // Any other value, such as (ColumnKind)5, hits the discard arm and throws before anything
        // is written.
        var raw = value switch
        {
            ColumnKind.Structural => "structural",
            ColumnKind.Architectural => "architectural",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        };
        writer.WriteStringValue(raw);
    }
}
