using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Wire shape for a successful applied event:
/// <c>{"applied": true, "item_count": n, "noop_count": n,
/// "outcomes": [...], "told_omitted_count": n}</c>.
/// Every member is omitted from the output when it is null.
/// </summary>
public sealed record EventApplied
{
    /// <summary>
    /// Whether the event was applied. Wire key <c>"applied"</c>.
    /// </summary>
    [JsonPropertyName("applied")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Applied { get; init; }

    /// <summary>
    /// Total applied-item count. Wire key <c>"item_count"</c>.
    /// </summary>
    [JsonPropertyName("item_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ItemCount { get; init; }

    /// <summary>
    /// Per-event no-op tally, a sibling of <see cref="ItemCount"/>.
    /// Wire key <c>"noop_count"</c>.
    /// </summary>
    [JsonPropertyName("noop_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? NoopCount { get; init; }

    /// <summary>
    /// Per-item outcomes of the event. Wire key <c>"outcomes"</c>.
    /// </summary>
    [JsonPropertyName("outcomes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<HumanEditResult>? Outcomes { get; init; }

    /// <summary>
    /// Count of omitted items, not counted into <see cref="ItemCount"/>.
    /// Wire key <c>"told_omitted_count"</c>.
    /// </summary>
    [JsonPropertyName("told_omitted_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ToldOmittedCount { get; init; }
}
