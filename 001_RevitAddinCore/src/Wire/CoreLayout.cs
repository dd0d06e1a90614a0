/*
 * Carries a core's outline polygon plus optional elevator and stair counts as a wire record. The
 * private `with` constructor copies it whole, base data included.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record CoreLayout : WireEntityData
{
    [JsonPropertyName("boundary")]
    public required Polygon Boundary { get; init; }

    /// <summary>
    /// Null leaves the count out of the JSON, while 0 is still written as "elevator_count": 0.
    /// </summary>
    [JsonPropertyName("elevator_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ElevatorCount { get; init; }

    [JsonPropertyName("stair_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? StairCount { get; init; }

    [SetsRequiredMembers]
    private CoreLayout(CoreLayout original)
        : base(original)
    {
        Boundary = original.Boundary;
        ElevatorCount = original.ElevatorCount;
        StairCount = original.StairCount;
    }

    public CoreLayout()
    {
    }
}
