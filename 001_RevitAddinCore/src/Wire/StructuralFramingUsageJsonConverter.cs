/*
 * Converts StructuralFramingUsage values to and from fixed lowercase snake_case JSON strings. Read
 * maps each of the seven accepted strings to its member and throws through WireJson.NoMember for
 * any other string. Write is the inverse table, so a written value reads back as the same member.
 * A new member must be added to both tables.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Lowercase-snake converter for <see cref="StructuralFramingUsage"/> (C8c). Mirrors
/// <see cref="StructuralFramingUsageCleaner.ToWireString"/> in the Revit layer —
/// Pascal-case C# name → lowercase YAML / IFC Pset vocabulary
/// (<c>horizontal_bracing</c>, etc.). Wire-form must match the Python side's
/// BBMD-schema string so cross-stack cache keys agree byte-for-byte.
/// </summary>
internal sealed class StructuralFramingUsageJsonConverter : JsonConverter<StructuralFramingUsage>
{
    public override StructuralFramingUsage Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var s = WireJson.ReadString(ref reader, nameof(StructuralFramingUsage));
        // Matching is exact and case-sensitive, so "Girder" or "horizontal-bracing" fall to the
        // last arm and throw.
        return s switch
        {
            "girder" => StructuralFramingUsage.Girder,
            "joist" => StructuralFramingUsage.Joist,
            "purlin" => StructuralFramingUsage.Purlin,
            "horizontal_bracing" => StructuralFramingUsage.HorizontalBracing,
            "vertical_bracing" => StructuralFramingUsage.VerticalBracing,
            "kicker_bracing" => StructuralFramingUsage.KickerBracing,
            "other" => StructuralFramingUsage.Other,
            { } other => throw WireJson.NoMember(nameof(StructuralFramingUsage), other),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        StructuralFramingUsage value,
        JsonSerializerOptions options)
    {
        // The discard arm catches integers cast to the enum that name no member, such as
        // (StructuralFramingUsage)99, and throws instead of writing an unknown string.
        var s = value switch
        {
            StructuralFramingUsage.Girder => "girder",
            StructuralFramingUsage.Joist => "joist",
            StructuralFramingUsage.Purlin => "purlin",
            StructuralFramingUsage.HorizontalBracing => "horizontal_bracing",
            StructuralFramingUsage.VerticalBracing => "vertical_bracing",
            StructuralFramingUsage.KickerBracing => "kicker_bracing",
            StructuralFramingUsage.Other => "other",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        };
        // For example, HorizontalBracing is written as the JSON string "horizontal_bracing".
        writer.WriteStringValue(s);
    }
}
