using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
    /// <summary>
    /// A rectangular profile.
    /// </summary>
    public sealed record RectangularProfile : WireEntityData, IProfile, IRectangularProfileOrCircularProfileOrPolygonProfile
    {
        /// <summary>
        /// Profile depth.
        /// </summary>
        [JsonPropertyName("depth")]
        public required double Depth { get; init; }

        /// <summary>
        /// Discriminator.
        /// </summary>
        [JsonPropertyName("kind")]
        public string Kind { get; init; } = "rectangular";

        /// <summary>
        /// Profile width.
        /// </summary>
        [JsonPropertyName("width")]
        public required double Width { get; init; }
    }
}
