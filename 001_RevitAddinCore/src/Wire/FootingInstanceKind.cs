/*
 * Footing kinds Pad, Strip and PileCap, serialized through their converter; Pad is the default.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(FootingInstanceKindJsonConverter))]
public enum FootingInstanceKind
{
    Pad,
    Strip,
    PileCap,
}
