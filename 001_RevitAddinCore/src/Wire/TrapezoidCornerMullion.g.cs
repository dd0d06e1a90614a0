using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

#pragma warning disable CS0108

/// <summary>MTU of kind trapezoid_corner — edit-2026-03-17-phase15b-1-curtain-walls-spec.md §4.5.</summary>
public sealed record TrapezoidCornerMullion: WireEntityData, ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion {
    [JsonPropertyName("center_width")]
    public required double CenterWidth { get; init; }

    [JsonPropertyName("depth")]
    public required double Depth { get; init; }

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "trapezoid_corner";

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
