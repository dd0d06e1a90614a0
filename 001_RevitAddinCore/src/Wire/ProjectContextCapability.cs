namespace RevitAddin.Core.Wire;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

/// Whether the server has project context injection enabled. There is control code to enable or disable this in /project/context POST request. The server *MAY* enable this at any time, or never, or only if a given environment variable is set, and *MAY* persist this in that environment variable (which is /project/context POST request, but might not be effectively readable from the server and so not returned in /project/context GET request).
public sealed record ProjectContextCapability {
    /// <summary>
    /// The server may switch this at any time, so a value read earlier can be stale.
    /// </summary>
    [JsonPropertyName("enabled")]
    public required bool Enabled { get; init; }
}
