/*
 * Describes a projected coordinate reference system as an EPSG code plus a unit, and converts the
 * unit enum to and from fixed lowercase JSON strings.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Identifies a projected coordinate reference system by its EPSG code and unit.
/// </summary>
public sealed record ProjectedCRS
{
    [JsonPropertyName("epsg")]
    public required long Epsg { get; init; }

    [JsonPropertyName("unit")]
    public required ProjectedCRSUnit Unit { get; init; }
}

/// <summary>
/// Because the converter is attached to the enum itself, every property of this type uses it
/// without registering anything in the serializer options.
/// </summary>
[JsonConverter(typeof(ProjectedCRSUnitJsonConverter))]
public enum ProjectedCRSUnit
{
    M,
    Ft,
    UsSurveyFt,
}

internal sealed class ProjectedCRSUnitJsonConverter : System.Text.Json.Serialization.JsonConverter<ProjectedCRSUnit>
{
    public override ProjectedCRSUnit Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        var s = WireJson.ReadString(ref reader, nameof(ProjectedCRSUnit));
        // Matching is exact and case-sensitive, so "M" or "US_SURVEY_FT" reach the last arm and
        // throw.
        return s switch
        {
            "m" => ProjectedCRSUnit.M,
            "ft" => ProjectedCRSUnit.Ft,
            "us_survey_ft" => ProjectedCRSUnit.UsSurveyFt,
            string other => throw WireJson.NoMember(nameof(ProjectedCRSUnit), other),
        };
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        ProjectedCRSUnit value,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Writes the same strings Read accepts, so values round-trip; an integer cast to an
        // undefined member throws rather than being written.
        writer.WriteStringValue(value switch
        {
            ProjectedCRSUnit.M => "m",
            ProjectedCRSUnit.Ft => "ft",
            ProjectedCRSUnit.UsSurveyFt => "us_survey_ft",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
