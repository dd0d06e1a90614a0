/*
 * Maps the RiserKind enum to and from lowercase JSON strings through a custom converter attached
 * to the enum by attribute, so every RiserKind property is serialized as a string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(RiserKindJsonConverter))]
public enum RiserKind
{
    Closed,
    Open,
    Undercut
}

/// <summary>
/// <c>RiserKind</c>: wire string &lt;-&gt; C# enum; unknown string raises.
/// </summary>
internal sealed class RiserKindJsonConverter : JsonConverter<RiserKind>
{
    public override RiserKind Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options
    ) => WireJson.ReadString(ref reader, nameof(RiserKind)) switch
    {
        "closed" => RiserKind.Closed,
        "open" => RiserKind.Open,
        "undercut" => RiserKind.Undercut,
        string other => throw WireJson.NoMember(nameof(RiserKind), other),
    };

    public override void Write(
        Utf8JsonWriter writer, RiserKind value, JsonSerializerOptions options
    ) => writer.WriteStringValue(value switch
    {
        RiserKind.Closed => "closed",
        RiserKind.Open => "open",
        RiserKind.Undercut => "undercut",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
    });
}
