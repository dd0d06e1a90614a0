/*
 * Cladding patch face, Interior or Exterior, serialized via its converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(WallCladdingPatchFaceJsonConverter))]
public enum WallCladdingPatchFace {
    Interior,
    Exterior,
}
