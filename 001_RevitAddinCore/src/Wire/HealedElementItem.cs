using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One element an <see cref="ElementsHealedEvent"/> reports as healed. All three members are
/// required, so an item lacking one fails deserialization.
/// </summary>
public sealed record HealedElementItem
{
    /// <summary>The Revit ElementId of the healed element.</summary>
    [JsonPropertyName("element_id")]
    public required long ElementId { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
