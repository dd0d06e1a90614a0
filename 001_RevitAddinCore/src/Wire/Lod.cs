/*
 * Each member's value equals its number, so (int)Lod.Lod350 is 350; default(Lod) is 0, which names
 * no member.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(LodJsonConverter))]
public enum Lod {
    Lod100 = 100,
    Lod200 = 200,
    Lod300 = 300,
    Lod350 = 350,
    Lod400 = 400,
    Lod500 = 500,
}
