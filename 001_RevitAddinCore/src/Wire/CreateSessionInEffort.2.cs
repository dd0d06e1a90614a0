/*
 * Four effort levels sent as JSON through a dedicated converter; Low is zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(CreateSessionInEffortJsonConverter))]
public enum CreateSessionInEffort
{
    Low,
    Medium,
    High,
    Xhigh,
}
