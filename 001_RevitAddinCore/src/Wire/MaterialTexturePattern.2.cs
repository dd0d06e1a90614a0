/*
 * Texture pattern choices on the wire via converter; Brick is the default.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(MaterialTexturePatternJsonConverter))]
public enum MaterialTexturePattern {
    Brick,
    Boards,
    Tile,
    Concrete,
}
