/*
 * Describes one roof edge's slope settings on the wire, extending the shared entity data with an
 * edge index that must be present and four optional slope fields that are left out of the JSON
 * when null.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;

namespace RevitAddin.Core.Wire;

public sealed record RoofEdgeSlope : WireEntityData
{
    [JsonPropertyName("defines_slope")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DefinesSlope { get; init; }

    /// <summary>
    /// Required: deserializing JSON that lacks edge_index fails.
    /// </summary>
    [JsonPropertyName("edge_index")]
    public required long EdgeIndex { get; init; }

    [JsonPropertyName("plate_offset_from_base")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? PlateOffsetFromBase { get; init; }

    [JsonPropertyName("rise_run")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RiseRun { get; init; }

    [JsonPropertyName("slope_angle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? SlopeAngle { get; init; }
}
