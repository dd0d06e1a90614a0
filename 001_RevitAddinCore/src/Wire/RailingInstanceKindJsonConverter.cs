/*
 * Converts RailingInstanceKind to and from its two lowercase JSON strings and throws on any other
 * value in either direction.
 */
#pragma warning disable CS1591
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

// Hand-written: closed-set carrier kind.
internal sealed class RailingInstanceKindJsonConverter : JsonConverter<RailingInstanceKind>
{
    /// <summary>
    /// String patterns match exactly, so "Handrail" falls to the last arm. That arm throws the
    /// exception that WireJson.NoMember builds.
    /// </summary>
    public override RailingInstanceKind Read(
        ref global::System.Text.Json.Utf8JsonReader reader,
        global::System.Type typeToConvert,
        global::System.Text.Json.JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, nameof(RailingInstanceKind)) switch
        {
            "handrail" => RailingInstanceKind.Handrail,
            "guardrail" => RailingInstanceKind.Guardrail,
            string other => throw WireJson.NoMember(nameof(RailingInstanceKind), other),
        };

    /// <summary>
    /// An enum value outside the two named members, such as one cast from an integer, throws here.
    /// It is not written as a number.
    /// </summary>
    public override void Write(
        global::System.Text.Json.Utf8JsonWriter writer,
        RailingInstanceKind value,
        global::System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            RailingInstanceKind.Handrail => "handrail",
            RailingInstanceKind.Guardrail => "guardrail",
            _ => throw new global::System.ArgumentOutOfRangeException(nameof(value), value, null),
        });
}
