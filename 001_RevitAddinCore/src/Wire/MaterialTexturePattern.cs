/*
 * Converts the four texture pattern kinds to and from lowercase JSON strings, such as "brick",
 * instead of numbers. The converter attached to the enum does this with two mirrored switches, so
 * a new member needs a case in both.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(MaterialTexturePatternJsonConverter))]
public enum MaterialTexturePattern
{
    Brick,
    Boards,
    Tile,
    Concrete,
}

internal sealed class MaterialTexturePatternJsonConverter : JsonConverter<MaterialTexturePattern>
{
    /// <summary>
    /// Matching is case-sensitive, so "Brick" falls to the last arm and is reported through
    /// WireJson.NoMember. A null string matches no arm and throws SwitchExpressionException.
    /// </summary>
    public override MaterialTexturePattern Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, nameof(MaterialTexturePattern)) switch {
            "brick" => MaterialTexturePattern.Brick,
            "boards" => MaterialTexturePattern.Boards,
            "tile" => MaterialTexturePattern.Tile,
            "concrete" => MaterialTexturePattern.Concrete,
            string other => throw WireJson.NoMember(nameof(MaterialTexturePattern), other)
        };

    /// <summary>
    /// An undefined value such as (MaterialTexturePattern)7 throws rather than writing any text.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, MaterialTexturePattern value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch {
            MaterialTexturePattern.Brick => "brick",
            MaterialTexturePattern.Boards => "boards",
            MaterialTexturePattern.Tile => "tile",
            MaterialTexturePattern.Concrete => "concrete",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        });
}
