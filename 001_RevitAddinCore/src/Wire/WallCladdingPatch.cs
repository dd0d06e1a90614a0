/*
 * Describes one wall cladding patch as a JSON record with four required Offset values: start and
 * end distance, and top and bottom offset. Face side, normal offset, an outline polygon, opening
 * polygons, opening ids and a column-face curve are optional and are omitted when null. The nested
 * converter maps the face side to lowercase "interior" and "exterior".
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record WallCladdingPatch : WireEntityData
{
    /// <summary>
    /// Because this property is required, an object initializer must set it, and System.Text.Json
    /// deserialization rejects JSON lacking "bottom_offset". The same holds for the other three
    /// required offsets. None of them has a WhenWritingNull ignore, so they are always written.
    /// </summary>
    [JsonPropertyName("bottom_offset")]
    public required Offset BottomOffset { get; init; }

    [JsonPropertyName("column_face")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ILineOrArcOrEllipse? ColumnFace { get; init; }

    [JsonPropertyName("cut_opening_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? CutOpeningIds { get; init; }

    [JsonPropertyName("end_distance")]
    public required Offset EndDistance { get; init; }

    [JsonPropertyName("face")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WallCladdingPatchFace? Face { get; init; }

    /// <summary>
    /// Unlike the four required offsets this one is nullable, so a patch may have no normal offset,
    /// and then the key is left out.
    /// </summary>
    [JsonPropertyName("normal_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? NormalOffset { get; init; }

    [JsonPropertyName("openings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Polygon>? Openings { get; init; }

    [JsonPropertyName("outline")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Polygon? Outline { get; init; }

    [JsonPropertyName("start_distance")]
    public required Offset StartDistance { get; init; }

    [JsonPropertyName("top_offset")]
    public required Offset TopOffset { get; init; }
}

internal sealed class WallCladdingPatchFaceJsonConverter : JsonConverter<WallCladdingPatchFace>
{
    /// <summary>
    /// Only the exact lowercase strings match. "Interior" or any other text raises the exception
    /// from WireJson.NoMember.
    /// </summary>
    public override WallCladdingPatchFace Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options) =>
        WireJson.ReadString(ref reader, "WallCladdingPatchFace") switch
        {
            "interior" => WallCladdingPatchFace.Interior,
            "exterior" => WallCladdingPatchFace.Exterior,
            string other => throw WireJson.NoMember("WallCladdingPatchFace", other),
        };

    /// <summary>
    /// Emits the strings Read accepts. An enum value that is neither Interior nor Exterior throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        WallCladdingPatchFace value,
        System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            WallCladdingPatchFace.Interior => "interior",
            WallCladdingPatchFace.Exterior => "exterior",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
}
