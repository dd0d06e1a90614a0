/*
 * Connector shape, serialized through its own converter; Round is the default member.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(ConnectorShapeJsonConverter))]
public enum ConnectorShape
{
    Round,
    Rectangular,
    Oval,
}
