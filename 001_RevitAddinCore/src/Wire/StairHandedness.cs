/*
 * Stair handedness Left or Right, via its converter; Left is the default.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(StairHandednessJsonConverter))]
public enum StairHandedness {
    Left,
    Right,
}
