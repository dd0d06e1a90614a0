#nullable enable

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record FloatParam
{
    /// <summary>Acceptable numeric range. The first bound also defaults the slider (0% position) unless <c>default_sweep</c> overrides it.</summary>
    [JsonPropertyName("bounds")]
    public required IReadOnlyList<double> Bounds { get; init; }

    /// <summary>Default scalar value (slider midpoint when <c>default_sweep</c> is set). Must lie within <c>bounds</c>.</summary>
    [JsonPropertyName("default")]
    public required double Default { get; init; }

    /// <summary>Optional slider-endpoint override. When present, the slider sweeps from this Sweep's <c>first</c> to its <c>last</c> instead of from the first bound to the last.</summary>
    [JsonPropertyName("default_sweep")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Sweep? DefaultSweep { get; init; }

    /// <summary>Rationale or provenance note for the upstream author. Operational config authors MAY embed source citations here.</summary>
    [JsonPropertyName("doc")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Doc { get; init; }

    /// <summary>Currently active scalar value. When absent, the authoring-time default for the current orchestration step is active.</summary>
    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Value { get; init; }
}
