/*
 * Turns a JSON object into one of three stair flight classes and writes any flight back through
 * its runtime class. Read parses the current value into a JsonDocument, then passes its root and
 * the Members table to WireJson.ReadByKeys.
 */
namespace RevitAddin.Core.Wire;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// <c>System.Text.Json</c> converter dispatching an <see cref="IStairFlight"/> to a concrete type by exact property-name set (the no-discriminator path).
/// </summary>
internal sealed class IStairFlightJsonConverter : JsonConverter<IStairFlight>
{
    /// <summary>
    /// Pairs each class's JSON key names, kept alphabetical, with the WireJson reader that builds
    /// that class.
    /// </summary>
    private static readonly (string[] Names, Func<JsonElement, JsonSerializerOptions, IStairFlight> Read)[] Members =
    [
        (["direction", "origin"], WireJson.Read<StraightStairFlight>),
        (["center", "landing_angle", "landing_kind", "min_going", "sweep_angle"], WireJson.Read<SpiralStairFlight>),
        (["pivot", "turn_angle", "walk_line_offset"], WireJson.Read<WinderStairFlight>),
    ];

    /// <inheritdoc/>
    public override IStairFlight Read(ref Utf8JsonReader reader, global::System.Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        return WireJson.ReadByKeys<IStairFlight>(document.RootElement, options, "IStairFlight", Members, null);
    }

    /// <inheritdoc/>
    public override void Write(Utf8JsonWriter writer, IStairFlight value, JsonSerializerOptions options)
    {
        // Serializing by the runtime type writes the concrete class's properties rather than only
        // the interface's.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
