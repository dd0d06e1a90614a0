/*
 * Eight stair shapes serialized by StairShapeJsonConverter; Straight is zero, the default.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(StairShapeJsonConverter))]
public enum StairShape {
    Straight,
    L,
    DoubleL,
    U,
    WinderL,
    WinderU,
    Spiral,
    Circular,
}
