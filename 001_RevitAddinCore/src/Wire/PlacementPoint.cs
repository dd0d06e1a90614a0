using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A single 3D placement point (per docs/architecture/wire-schema.md §`$defs.placementPoint`).
/// </summary>
/// <remarks>Codifies docs/architecture/wire-schema.md §`placementPoint`. The Z value may be `null` to express the open vertical-placement question per `docs/agents/manual-mep-placement.md` §7.</remarks>
public sealed record PlacementPoint
{
    /// <summary>X coordinate. Required.</summary>
    [JsonPropertyName("x")]
    public required double X { get; init; }

    /// <summary>Y coordinate. Required.</summary>
    [JsonPropertyName("y")]
    public required double Y { get; init; }

    /// <summary>Z coordinate, or null when the authoring agent has not asserted a vertical placement. Omitted from the wire when null.</summary>
    [JsonPropertyName("z")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Z { get; init; }
}
