using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Run-axis sidecar for an opening. It carries an optional lock flag and an
/// optional station along the run axis.
/// </summary>
public sealed record OpeningRunAxis : WireEntityData
{
    /// <summary>
    /// Lock flag for this run axis. Optional; omitted when null.
    /// </summary>
    [JsonPropertyName("locked")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BoolParam? Locked { get; init; }

    /// <summary>
    /// Station coordinate along the run axis. Optional; omitted when null.
    /// </summary>
    [JsonPropertyName("station")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FloatParam? Station { get; init; }
}
