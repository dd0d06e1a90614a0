/*
 * Maps the three HostTypePickPayloadRung members to and from the lowercase strings "generic",
 * "minted" and "library". Read gets the token text through WireJson.ReadString and throws the
 * exception WireJson.NoMember builds for any other text. Write throws ArgumentOutOfRangeException
 * for any value outside the three members.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Serializes <see cref="HostTypePickPayloadRung"/> as lowercase JSON strings matching PCS wire contract.
/// </summary>
internal sealed class HostTypePickPayloadRungJsonConverter : JsonConverter<HostTypePickPayloadRung>
{
    /// <inheritdoc />
    public override HostTypePickPayloadRung Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var value = WireJson.ReadString(ref reader, nameof(HostTypePickPayloadRung));
        // Matching is ordinal and case-sensitive, so "Generic" or "LIBRARY" falls to the { } arm,
        // which catches every non-null string not listed above.
        return value switch
        {
            "generic" => HostTypePickPayloadRung.Generic,
            "minted" => HostTypePickPayloadRung.Minted,
            "library" => HostTypePickPayloadRung.Library,
            { } => throw WireJson.NoMember(nameof(HostTypePickPayloadRung), value)
        };
    }

    /// <inheritdoc />
    public override void Write(
        Utf8JsonWriter writer,
        HostTypePickPayloadRung value,
        JsonSerializerOptions options)
    {
        // An integer cast to the enum, such as (HostTypePickPayloadRung)7, reaches the discard arm
        // and throws before anything is written, so the writer gets no partial value.
        var wire = value switch
        {
            HostTypePickPayloadRung.Generic => "generic",
            HostTypePickPayloadRung.Minted => "minted",
            HostTypePickPayloadRung.Library => "library",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        };

        writer.WriteStringValue(wire);
    }
}
