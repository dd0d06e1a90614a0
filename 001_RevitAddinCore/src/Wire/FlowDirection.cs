/*
 * Flow direction In, Out or Bidirectional; JSON handled by FlowDirectionJsonConverter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(FlowDirectionJsonConverter))]
public enum FlowDirection
{
    In,
    Out,
    Bidirectional,
}
