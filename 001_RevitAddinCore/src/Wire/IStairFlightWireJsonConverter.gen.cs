/*
 * Does the same job as the IStairFlight converter, but for the wire-side flight types. Read
 * buffers one JSON value into a disposable JsonDocument and hands its root to WireJson.ReadByKeys
 * along with a table of key sets. Write passes the value to the serializer under the value's own
 * class.
 */
namespace RevitAddin.Core.Wire;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// <c>System.Text.Json</c> converter dispatching an <see cref="IStairFlightWire"/> to a concrete type by exact property-name set (the no-discriminator path).
/// </summary>
internal sealed class IStairFlightWireJsonConverter : JsonConverter<IStairFlightWire>
{
    /// <summary>
    /// There is one entry per concrete wire flight class. Each name list is alphabetical and shares
    /// no key with another list.
    /// </summary>
    private static readonly (string[] Names, Func<JsonElement, JsonSerializerOptions, IStairFlightWire> Read)[] Members =
    [
        (["direction", "origin"], WireJson.Read<StraightStairFlightWire>),
        (["center", "landing_angle", "landing_kind", "min_going", "sweep_angle"], WireJson.Read<SpiralStairFlightWire>),
        (["pivot", "turn_angle", "walk_line_offset"], WireJson.Read<WinderStairFlightWire>),
    ];

    /// <inheritdoc/>
    public override IStairFlightWire Read(ref Utf8JsonReader reader, global::System.Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        return WireJson.ReadByKeys<IStairFlightWire>(document.RootElement, options, "IStairFlightWire", Members, null);
    }

    /// <inheritdoc/>
    public override void Write(Utf8JsonWriter writer, IStairFlightWire value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
