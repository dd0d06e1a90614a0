using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// On-disk wire DTO for a Revit <c>Group</c> (model-group instance) that bundles
/// stacked floor-to-floor elements so they can be handled as a unit.
/// </summary>
public sealed record StackGroup : WireEntityData
{
    /// <summary>
    /// Locked flag for the group (nullable).
    /// </summary>
    [JsonPropertyName("locked")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BoolParam? Locked { get; init; }
}
