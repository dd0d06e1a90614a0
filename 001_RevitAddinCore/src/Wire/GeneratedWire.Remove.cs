using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitAddin.Core.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Members is required and its order is meaningful. Run may be absent, so readers must handle a
/// null axis.
/// </summary>
public sealed record AlignedOpeningRun : WireEntityData
{
    /// <summary> Host Element.UniqueId values in ordinal order. </summary>
    [JsonPropertyName("members")]
    public required IReadOnlyList<string> Members { get; init; }

    /// <summary> Display-only label. </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary> Axis frame; omitted on the wire pre-0.14.7. </summary>
    [JsonPropertyName("run")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OpeningRunAxis? Run { get; init; }
}

/// <summary>
/// Not a WireEntityData, so it is never chosen by tag.
/// </summary>
public sealed record Angle
{
    /// <summary> Radians. </summary>
    [JsonPropertyName("value")]
    public required double Value { get; init; }
}
