/*
 * Flight side Left or Right; a distinct type from StairHandedness despite matching names.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(StairFlightSideJsonConverter))]
public enum StairFlightSide {
    Left,
    Right,
}
