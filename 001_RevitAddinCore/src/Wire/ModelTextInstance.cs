/*
 * Describes a standalone model-text element as an immutable record exchanged as JSON, plus the
 * converter that spells its horizontal alignment as lowercase strings. Level, Location and Text
 * are required members, and every other property is nullable and left out of written JSON when
 * null. Orientation comes from Location together with the Up and Normal vectors, which the
 * property comments describe as orthogonal to each other. The JsonConverter attribute on the enum
 * sends alignment values through the converter below, so reading and writing both use the same
 * fixed three-entry string table.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Horizontal alignment for model text.</summary>
[JsonConverter(typeof(ModelTextInstanceHorizontalAlignJsonConverter))]
public enum ModelTextInstanceHorizontalAlign
{
    /// <summary>left</summary>
    Left,
    /// <summary>center</summary>
    Center,
    /// <summary>right</summary>
    Right,
}

/// <summary>
/// Standalone model text in the 3D view (Revit <c>ModelText</c>).
/// </summary>
public sealed record ModelTextInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>text thickness</summary>
    [JsonPropertyName("depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Depth { get; init; }

    /// <summary>family_type</summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>family_type_provenance</summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>family_type_source</summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>font_name</summary>
    [JsonPropertyName("font_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FontName { get; init; }

    /// <summary>horizontal_align for the text</summary>
    [JsonPropertyName("horizontal_align")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ModelTextInstanceHorizontalAlign? HorizontalAlign { get; init; }

    /// <summary>Element id of the host, if any.</summary>
    [JsonPropertyName("host_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostId { get; init; }

    /// <summary>ifc_global_id</summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>level</summary>
    [JsonPropertyName("level")]
    public required Level Level { get; init; }

    /// <summary>Text origin; up + normal carry the orientation.</summary>
    [JsonPropertyName("location")]
    public required PlacementPoint Location { get; init; }

    /// <summary>lod</summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>material</summary>
    [JsonPropertyName("material")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Material? Material { get; init; }

    /// <summary>fennora_element_uid</summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>name</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>Outward face normal (plane normal).  Orthogonal to up.</summary>
    [JsonPropertyName("normal")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vector? Normal { get; init; }

    /// <summary>phase_created</summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>phase_demolished</summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>pinned</summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>IFC property sets, keyed by set name and property name.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>The display text.</summary>
    [JsonPropertyName("text")]
    public required string Text { get; init; }

    /// <summary>text_size</summary>
    [JsonPropertyName("text_size")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TextSize { get; init; }

    /// <summary>Direction of the text's local +Y (up). Orthogonal to
    /// normal.</summary>
    [JsonPropertyName("up")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vector? Up { get; init; }

    /// <summary>Per-property validation suppressions.</summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}

/// <summary>Serializer for <see cref="ModelTextInstanceHorizontalAlign"/>.</summary>
internal sealed class ModelTextInstanceHorizontalAlignJsonConverter : JsonConverter<ModelTextInstanceHorizontalAlign>
{
    /// <summary>
    /// Maps a JSON string to an alignment member by exact, case-sensitive comparison against the
    /// three lowercase names. For example, "center" yields Center, while "Center" or "centre"
    /// reaches the failing arm.
    /// </summary>
    public override ModelTextInstanceHorizontalAlign Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The same type name is passed here and to NoMember below, so both shared WireJson helpers
        // receive a matching label for this enum.
        var raw = WireJson.ReadString(ref reader, "ModelTextInstanceHorizontalAlign");
        // Any string other than the three known names falls to the last arm. That arm throws the
        // exception built by WireJson.NoMember rather than falling back to a default alignment, so
        // an unrecognised value stops deserialization instead of silently becoming Left.
        return raw switch
        {
            "left" => ModelTextInstanceHorizontalAlign.Left,
            "center" => ModelTextInstanceHorizontalAlign.Center,
            "right" => ModelTextInstanceHorizontalAlign.Right,
            string other => throw WireJson.NoMember("ModelTextInstanceHorizontalAlign", other),
        };
    }

    /// <summary>
    /// Writes the inverse of Read's table, so each member written here reads back as the same
    /// member. A null HorizontalAlign never gets here, because the property's WhenWritingNull
    /// setting omits it before any converter is needed.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ModelTextInstanceHorizontalAlign value, JsonSerializerOptions options)
    {
        // The discard arm catches integers cast to the enum that name no member, such as
        // (ModelTextInstanceHorizontalAlign)3. It throws ArgumentOutOfRangeException carrying that
        // value instead of writing a string that Read would reject on the way back in.
        writer.WriteStringValue(value switch
        {
            ModelTextInstanceHorizontalAlign.Left => "left",
            ModelTextInstanceHorizontalAlign.Center => "center",
            ModelTextInstanceHorizontalAlign.Right => "right",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        });
    }
}
