/*
 * Defines the JSON wire shape of one placed instance and a string converter for its
 * structural-body enum, using System.Text.Json. Every property on the record is nullable, has a
 * fixed snake_case key, and is skipped on write when null, so a null value and a missing key end
 * up the same after a round trip. The record also implements small interfaces that let shared code
 * read its IFC id, phases and pinned flag without knowing the concrete type. The converter maps
 * each of the three enum members to one lowercase string and back.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;
using RevitAddin.Core.Wire.Validation;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A placed Revit <c>FamilyInstance</c> captured for take-off QA. Optional fields remain
/// nullable; the serializer omits null optionals so downstream consumers can distinguish
/// &quot;absent&quot; from &quot;empty&quot;.
/// </summary>
public sealed record MemberInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// Holds a bare double with no unit attached here, so every producer of this payload has to use
    /// the same unit.
    /// </summary>
    [JsonPropertyName("cross_section_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionDepth { get; init; }

    [JsonPropertyName("cross_section_rotation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Angle? CrossSectionRotation { get; init; }

    [JsonPropertyName("cross_section_width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrossSectionWidth { get; init; }

    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>
    /// The provenance is stored apart from the type itself, so a consumer can tell where the family
    /// type came from even when FamilyType is null.
    /// </summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("fire_rating_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FireRatingHours { get; init; }

    /// <summary>
    /// Implements IHasIfcGlobalId. Because null is never written, code reading the JSON has to
    /// treat a missing key as "no id".
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    [JsonPropertyName("level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Level? Level { get; init; }

    /// <summary>
    /// Typed as an interface, so the concrete curve kind has to be resolved by polymorphic handling
    /// registered elsewhere.
    /// </summary>
    [JsonPropertyName("location_line")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ILineOrArcOrEllipse? LocationLine { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("material_ref")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IMaterialOrMaterialLayerSet? MaterialRef { get; init; }

    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>
    /// The C# casing differs from the JSON key, and only the attribute fixes the wire name, so
    /// renaming the property is safe but changing the attribute breaks the contract.
    /// </summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <inheritdoc cref="IHasPhaseCreated.PhaseCreated"/>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <inheritdoc cref="IHasPhaseDemolished.PhaseDemolished"/>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <inheritdoc cref="IHasPinned.Pinned"/>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    [JsonPropertyName("profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IProfile? Profile { get; init; }

    /// <summary>
    /// Inner values stay as raw JsonElement, so any JSON value type (number, string, object) is
    /// carried through without being parsed into a CLR type.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// Which structural body identity produced this member. Omitted when not set.
    /// </summary>
    [JsonPropertyName("source_structural_body")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MemberInstanceSourceStructuralBody? SourceStructuralBody { get; init; }

    /// <summary>
    /// Optional structural take-off partition; omitted when not set.
    /// </summary>
    [JsonPropertyName("structural_usage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StructuralFramingUsage? StructuralUsage { get; init; }

    /// <inheritdoc cref="IWireEntity.ValidationSuppressions"/>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}

/// <summary>
/// Serializes the enum as lowercase strings instead of the default integer form, so adding or
/// reordering members does not change existing payloads.
/// </summary>
internal sealed class MemberInstanceSourceStructuralBodyJsonConverter : JsonConverter<MemberInstanceSourceStructuralBody>
{
    /// <summary>
    /// Accepts only the exact lowercase spellings, so "Mesh" or "MESH" is rejected.
    /// </summary>
    public override MemberInstanceSourceStructuralBody Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // The type name passed here is presumably used only for error reporting, and it matches
        // the name passed to NoMember below.
        var value = WireJson.ReadString(ref reader, "MemberInstanceSourceStructuralBody");
        // Any non-null string other than the three known ones throws through WireJson.NoMember.
        // For example, "solid" fails instead of falling back to a default member.
        return value switch
        {
            "unmeasured" => MemberInstanceSourceStructuralBody.Unmeasured,
            "mesh" => MemberInstanceSourceStructuralBody.Mesh,
            "section" => MemberInstanceSourceStructuralBody.Section,
            not null => throw WireJson.NoMember("MemberInstanceSourceStructuralBody", value),
        };
    }

    /// <summary>
    /// Mirrors Read arm for arm, so writing and then reading a value returns the same member. A
    /// value outside the three members, such as (MemberInstanceSourceStructuralBody)7, throws
    /// ArgumentOutOfRangeException instead of writing a string Read would reject.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, MemberInstanceSourceStructuralBody value, JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            MemberInstanceSourceStructuralBody.Unmeasured => "unmeasured",
            MemberInstanceSourceStructuralBody.Mesh => "mesh",
            MemberInstanceSourceStructuralBody.Section => "section",
            _ => throw new System.ArgumentOutOfRangeException(nameof(value), value, null),
        });
}
