/*
 * Maps ConnectorShape to and from lowercase JSON strings through a custom converter attached to
 * the enum.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(ConnectorShapeJsonConverter))]
public enum ConnectorShape
{
    Round,

    Rectangular,

    Oval
}

internal sealed class ConnectorShapeJsonConverter : JsonConverter<ConnectorShape>
{
    /// <summary>
    /// Matching is exact and case-sensitive. "oval" reads as Oval, but "Oval" or any other text is
    /// passed to WireJson.NoMember, and the exception it returns is thrown.
    /// </summary>
    public override ConnectorShape Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, nameof(ConnectorShape)) switch
        {
            "round" => ConnectorShape.Round,
            "rectangular" => ConnectorShape.Rectangular,
            "oval" => ConnectorShape.Oval,
            string unknown => throw WireJson.NoMember(nameof(ConnectorShape), unknown)
        };

    /// <summary>
    /// A value outside the three members, such as (ConnectorShape)5, has no wire name and throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ConnectorShape value, JsonSerializerOptions options) =>
        writer.WriteStringValue(
            value switch
            {
                ConnectorShape.Round => "round",
                ConnectorShape.Rectangular => "rectangular",
                ConnectorShape.Oval => "oval",
                var notHandled => throw new ArgumentOutOfRangeException(nameof(value), notHandled, null)
            });
}
