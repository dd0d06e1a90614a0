/*
 * Three spiral landing variants, serialized by their own converter;
 * SpiralStaircaseWith60DegreeLanding is member zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(SpiralLandingKindJsonConverter))]
public enum SpiralLandingKind {
    SpiralStaircaseWith60DegreeLanding,
    SpiralStaircaseWithObliquelyAngledLanding,
    SpiralStaircaseStandingFreeInTheRoomWithExtendedLanding,
}
