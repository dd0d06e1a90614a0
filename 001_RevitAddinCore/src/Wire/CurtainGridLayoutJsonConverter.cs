/*
 * Converts CurtainGridLayout values to and from the snake_case JSON strings "fixed_distance",
 * "fixed_number" and "maximum_spacing". Read maps the text by exact match and Write maps members
 * back to the same strings, so values round-trip.
 */
#nullable enable
#pragma warning disable CS0612 // Suppress obsolete member warnings.
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Support serialization of the CurtainGridLayout type as JSON.
/// </summary>
internal sealed class CurtainGridLayoutJsonConverter : JsonConverter<CurtainGridLayout>
{
    /// <inheritdoc/>
    public override CurtainGridLayout Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var __result = default(CurtainGridLayout);
        // A spelling outside the three, for example "FixedNumber", reaches the final arm and
        // throws whatever WireJson.NoMember returns.
        var __typeDiscriminator = WireJson.ReadString(ref reader, "CurtainGridLayout");
        __result = __typeDiscriminator switch {
            "fixed_distance" => CurtainGridLayout.FixedDistance,
            "fixed_number" => CurtainGridLayout.FixedNumber,
            "maximum_spacing" => CurtainGridLayout.MaximumSpacing,
            { } other => throw WireJson.NoMember("CurtainGridLayout", other),
        };
        return __result;
    }

    /// <inheritdoc/>
    public override void Write(Utf8JsonWriter writer, CurtainGridLayout value, JsonSerializerOptions options)
    {
        static string ToString(CurtainGridLayout value)
        {
            // Any value that is not one of the three named members, such as an integer cast to the
            // enum, throws ArgumentOutOfRangeException rather than writing a string.
            return value switch {
                CurtainGridLayout.FixedDistance => "fixed_distance",
                CurtainGridLayout.FixedNumber => "fixed_number",
                CurtainGridLayout.MaximumSpacing => "maximum_spacing",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
            };
        }

        writer.WriteStringValue(ToString(value));
    }
}
