using System.Text.Json;
using System.Text.Json.Serialization;

#nullable disable

namespace RevitAddin.Core.Wire;

/// <summary>
/// A view crop region in absolute project coordinates (FamilyVocabulary.cs
/// PlanBounds) — the region a companion ViewSpec plan crops to.
/// </summary>
public sealed record FamilyPlanBounds : WireEntityData
{
#pragma warning disable CA1819

    /// <summary>Right edge of the region (abs_x + WidthFt), in absolute project coordinates.</summary>
    [JsonPropertyName("max_x")]
    public required double MaxX { get; init; }

    /// <summary>Top edge of the region (abs_y + DepthFt), in absolute project coordinates.</summary>
    [JsonPropertyName("max_y")]
    public required double MaxY { get; init; }

    /// <summary>Left edge of the region (AbsX), in absolute project coordinates.</summary>
    [JsonPropertyName("min_x")]
    public required double MinX { get; init; }

    /// <summary>Bottom edge of the region (AbsY), in absolute project coordinates.</summary>
    [JsonPropertyName("min_y")]
    public required double MinY { get; init; }

#pragma warning restore CA1819
}
