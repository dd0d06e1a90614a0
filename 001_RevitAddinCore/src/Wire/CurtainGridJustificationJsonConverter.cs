/*
 * Converts CurtainGridJustification values to and from the JSON strings "beginning", "end" and
 * "center". Read and Write hold mirrored mappings, so a written value reads back as the same
 * member.
 */
#nullable enable
#pragma warning disable CS0612 // Suppress obsolete member warnings.
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Support serialization of the CurtainGridJustification type as JSON.
/// </summary>
internal sealed class CurtainGridJustificationJsonConverter : JsonConverter<CurtainGridJustification>
{
    /// <inheritdoc/>
    public override CurtainGridJustification Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var __result = default(CurtainGridJustification);
        // Matching is exact and case-sensitive, so a string such as "Center" or "middle" reaches
        // the last arm and throws the exception WireJson.NoMember builds from the type name and
        // the offending text.
        var __typeDiscriminator = WireJson.ReadString(ref reader, "CurtainGridJustification");
        __result = __typeDiscriminator switch {
            "beginning" => CurtainGridJustification.Beginning,
            "end" => CurtainGridJustification.End,
            "center" => CurtainGridJustification.Center,
            { } other => throw WireJson.NoMember("CurtainGridJustification", other),
        };
        return __result;
    }

    /// <inheritdoc/>
    public override void Write(Utf8JsonWriter writer, CurtainGridJustification value, JsonSerializerOptions options)
    {
        static string ToString(CurtainGridJustification value)
        {
            // A value outside the three named members, such as an integer cast to the enum, throws
            // ArgumentOutOfRangeException instead of writing anything.
            return value switch {
                CurtainGridJustification.Beginning => "beginning",
                CurtainGridJustification.End => "end",
                CurtainGridJustification.Center => "center",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
            };
        }

        writer.WriteStringValue(ToString(value));
    }
}
