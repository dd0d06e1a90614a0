using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Wire shape for command.json. Each request file contains exactly one of
/// these. The polymorphic "event" field discriminates by <c>action</c>.
/// </summary>
public sealed record EventIn
{
    /// <summary>
    /// Required, so a file lacking the "event" key fails deserialization.
    /// </summary>
    [JsonPropertyName("event")]
    public required IEvent Event { get; init; }
}
