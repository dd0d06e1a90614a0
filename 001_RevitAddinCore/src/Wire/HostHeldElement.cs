using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One element held by the host.
/// </summary>
public sealed record HostHeldElement
{
    /// <summary>
    /// Both fields are required, so a missing "in_revit" fails deserialization rather than reading
    /// as false.
    /// </summary>
    [JsonPropertyName("in_revit")]
    public required bool InRevit { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
