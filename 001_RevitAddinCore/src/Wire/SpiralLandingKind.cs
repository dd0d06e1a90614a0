/*
 * Defines the spiral landing variants and their JSON form, where each member is written as a fixed
 * lowercase phrase rather than its name or number. The attribute on the enum makes the serializer
 * use the converter below wherever the type appears. The converter maps the three members to three
 * phrases in both directions.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Spiral landing variation on Revit spiral staircases.
/// </summary>
[JsonConverter(typeof(SpiralLandingKindJsonConverter))]
public enum SpiralLandingKind
{
    /// <summary>
    /// spiral staircase with 60+ degree landing
    /// </summary>
    SpiralStaircaseWith60DegreeLanding,

    /// <summary>
    /// spiral staircase with obliquely angled landing
    /// </summary>
    SpiralStaircaseWithObliquelyAngledLanding,

    /// <summary>
    /// spiral staircase standing free in the room with extended landing
    /// </summary>
    SpiralStaircaseStandingFreeInTheRoomWithExtendedLanding,
}

/// <summary>
/// The phrases in Read and Write must stay identical so that a value written can be read back
/// unchanged.
/// </summary>
internal sealed class SpiralLandingKindJsonConverter : JsonConverter<SpiralLandingKind>
{
    /// <summary>
    /// The text is matched ordinally and case-sensitively, so "Spiral staircase with 60+ degree
    /// landing" throws through NoMember.
    /// </summary>
    public override SpiralLandingKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => WireJson.ReadString(ref reader, nameof(SpiralLandingKind)) switch
    {
        "spiral staircase with 60+ degree landing" => SpiralLandingKind.SpiralStaircaseWith60DegreeLanding,
        "spiral staircase with obliquely angled landing" => SpiralLandingKind.SpiralStaircaseWithObliquelyAngledLanding,
        "spiral staircase standing free in the room with extended landing" => SpiralLandingKind.SpiralStaircaseStandingFreeInTheRoomWithExtendedLanding,
        string other => throw WireJson.NoMember(nameof(SpiralLandingKind), other),
    };

    /// <summary>
    /// An out-of-range value, such as (SpiralLandingKind)3, throws instead of writing a string.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, SpiralLandingKind value, JsonSerializerOptions options) => writer.WriteStringValue(value switch
    {
        SpiralLandingKind.SpiralStaircaseWith60DegreeLanding => "spiral staircase with 60+ degree landing",
        SpiralLandingKind.SpiralStaircaseWithObliquelyAngledLanding => "spiral staircase with obliquely angled landing",
        SpiralLandingKind.SpiralStaircaseStandingFreeInTheRoomWithExtendedLanding => "spiral staircase standing free in the room with extended landing",
        var other => throw new ArgumentOutOfRangeException(nameof(value), other, null),
    });
}
