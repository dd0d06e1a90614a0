/*
 * Wall functions serialized via WallFunctionJsonConverter; Interior is zero and CoreShaft is five.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(WallFunctionJsonConverter))]
public enum WallFunction {
    Interior,
    Exterior,
    Foundation,
    Retaining,
    Soffit,
    CoreShaft,
}
