#pragma warning disable 1591

using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>VCornerMullion (producer → C#).</summary>
public sealed record VCornerMullion : WireEntityData, ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion
{
    /// <summary>kind: const string (producer → C#).</summary>
    [JsonPropertyName(@"kind")]
    public string? Kind { get; init; } = @"v_corner";

    /// <summary>leg_1: double (producer → C#).</summary>
    [JsonPropertyName(@"leg_1")]
    public required double Leg1 { get; init; }

    /// <summary>leg_2: double (producer → C#).</summary>
    [JsonPropertyName(@"leg_2")]
    public required double Leg2 { get; init; }

    /// <summary>name: string (producer → C#).</summary>
    [JsonPropertyName(@"name")]
    public required string Name { get; init; }

    /// <summary>thickness: double (producer → C#).</summary>
    [JsonPropertyName(@"thickness")]
    public required double Thickness { get; init; }
}
