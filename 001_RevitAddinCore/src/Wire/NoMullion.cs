using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A mullion slot stated as empty: the "none" member of the mullion-slot union.
/// </summary>
public sealed record NoMullion : WireEntityData,
    ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion
{
    /// <summary>
    /// The discriminator; always written, so the slot reads back as NoMullion.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "none";
}
