using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Per-edge curtain-grid override for a roof glazing face, shipped alongside
/// the ``RoofGlazingFaceWire`` that carries the same edge_index.
/// </summary>
public sealed record RoofGlazingGridOverride : WireEntityData
{
    /// <summary>Edge index this override applies to. Mirrors the sibling RoofGlazingFaceWire.</summary>
    [JsonPropertyName("edge_index")]
    public required long? EdgeIndex { get; init; }

    /// <summary>
    /// Curtain-grid slot overrides resolved for this roof face.
    /// </summary>
    [JsonPropertyName("grid")]
    public required CurtainGridOverrides Grid { get; init; }
}
