using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>One axis of a <see cref="Grid"/>: a line with a display tag. AP043 grid axes
/// may also carry a name, but no host can read one through the documented API (IFC's
/// <c>InternalName</c> is likewise vendor-private), so an OUT entity would never carry
/// it, and IN refuses one that claims a name (rule S-GRIDAXIS-NAME).</summary>
public sealed record GridAxis : WireEntityData
{
    /// <summary>
    /// Elevations are optional; null omits the key, and an absent key reads back as null.
    /// </summary>
    [JsonPropertyName("bottom_elevation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Elevation? BottomElevation { get; init; }

    /// <summary>
    /// Line and Tag are required, so deserializing an axis without either key throws.
    /// </summary>
    [JsonPropertyName("line")]
    public required Line Line { get; init; }

    [JsonPropertyName("tag")]
    public required string Tag { get; init; }

    [JsonPropertyName("top_elevation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Elevation? TopElevation { get; init; }
}
