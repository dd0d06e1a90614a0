/*
 * Same eight shapes as StairShape in the same order, but a distinct type.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(NestedStairShapeJsonConverter))]
public enum NestedStairShape {
    Straight,
    L,
    DoubleL,
    U,
    WinderL,
    WinderU,
    Spiral,
    Circular,
}
