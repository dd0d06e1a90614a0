/*
 * Records whether a wall end may join and with what join type. Both fields are optional and are
 * omitted from JSON when null.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record WallEndJoin : WireEntityData
{
    [JsonPropertyName("allowed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Allowed { get; init; }

    [JsonPropertyName("join_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallJoinType? JoinType { get; init; }
}
