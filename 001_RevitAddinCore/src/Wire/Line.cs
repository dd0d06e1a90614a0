/*
 * Straight segment between required start and end points, usable as any of three curve interfaces.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record Line : ILineOrArc, ILineOrArcOrEllipse, ILineOrArcOrHelixOrPolyline
{
    [JsonPropertyName("end")]
    public required Point End { get; init; }

    [JsonPropertyName("start")]
    public required Point Start { get; init; }
}
