/*
 * Diagnostics origin, Chat or Ribbon, serialized by its own converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(FeedbackClientDiagnosticsOriginJsonConverter))]
public enum FeedbackClientDiagnosticsOrigin
{
    Chat,
    Ribbon,
}
