/*
 * Flame spread classes A, B and C, serialized through their own converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(MaterialFlameSpreadClassJsonConverter))]
public enum MaterialFlameSpreadClass {
    A,
    B,
    C,
}
