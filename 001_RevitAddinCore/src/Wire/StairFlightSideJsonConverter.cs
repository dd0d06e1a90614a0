/*
 * Converts StairFlightSide to and from the JSON strings "left" and "right". Read takes the string
 * through WireJson.ReadString and matches it exactly, so case matters. Write maps each of the two
 * named members back to its string.
 */
#pragma warning disable CS1591

using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
///     "x-csharp-wire-generation": {
///       "converter": true
///     }
/// </summary>
internal sealed class StairFlightSideJsonConverter : JsonConverter<StairFlightSide>
{
    [SuppressMessage("ReSharper", "SwitchStatementHandlesSomeKnownEnumValuesWithDefault")]
    public override StairFlightSide Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The `{ } v` arm catches any other string, such as "Left" or "center", and throws the
        // error built by WireJson.NoMember, naming the type and the bad value.
        return
            WireJson.ReadString(ref reader, nameof(StairFlightSide)) switch
            {
                "left" => StairFlightSide.Left,
                "right" => StairFlightSide.Right,
                { } v => throw WireJson.NoMember(nameof(StairFlightSide), v)
            };
    }

    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeEnumCasesNoDefault")]
    public override void Write(Utf8JsonWriter writer, StairFlightSide value, JsonSerializerOptions options)
    {
        // A value outside the two named members, such as (StairFlightSide)5, throws
        // ArgumentOutOfRangeException rather than writing a number.
        writer.WriteStringValue(
            value switch
            {
                StairFlightSide.Left => "left",
                StairFlightSide.Right => "right",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
            }
        );
    }
}
