/*
 * Point frame, Local or World, serialized by its converter; Local is zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(PointFrameJsonConverter))]
public enum PointFrame {
    Local,
    World,
}
