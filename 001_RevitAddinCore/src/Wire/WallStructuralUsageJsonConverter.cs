/*
 * Maps WallStructuralUsage to and from four lowercase snake_case JSON strings. Read and Write list
 * the same pairs, so a written value reads back as the same member.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[PublicAPI]
internal sealed class WallStructuralUsageJsonConverter : JsonConverter<WallStructuralUsage>
{
    public override WallStructuralUsage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Matching is exact and case-sensitive: "Bearing" does not match "bearing" and reaches the
        // throwing arm along with the text that was read.
        return WireJson.ReadString(ref reader, nameof(WallStructuralUsage)) switch
        {
            "non_bearing" => WallStructuralUsage.NonBearing,
            "bearing" => WallStructuralUsage.Bearing,
            "shear" => WallStructuralUsage.Shear,
            "combined" => WallStructuralUsage.Combined,
            { } v => throw WireJson.NoMember(nameof(WallStructuralUsage), v)
        };
    }

    public override void Write(Utf8JsonWriter writer, WallStructuralUsage value, JsonSerializerOptions options)
    {
        // Only the four named members have text; a value cast from an undefined number throws
        // ArgumentOutOfRangeException and nothing is written.
        writer.WriteStringValue(value switch
        {
            WallStructuralUsage.NonBearing => "non_bearing",
            WallStructuralUsage.Bearing => "bearing",
            WallStructuralUsage.Shear => "shear",
            WallStructuralUsage.Combined => "combined",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        });
    }
}
