/*
 * Level kinds with Unstated first, so an unset value reads as Unstated.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(LevelKindJsonConverter))]
public enum LevelKind {
    Unstated,
    Basement,
    Ground,
    Floor,
    Roof,
    Mezzanine,
}
