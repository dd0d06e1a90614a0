using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Reference to a window that fills an opening on a host wall or roof.
/// </summary>
public sealed record WindowReferenceWire
{
    /// <summary>
    /// Both members are required, so JSON lacking either key fails to deserialize.
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    public required string IfcGlobalId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
