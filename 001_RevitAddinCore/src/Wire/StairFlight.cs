/*
 * Holds one stair flight as a JSON wire record, read and written with System.Text.Json. Three
 * members (base level, top level and width) are required and always written. Every other property
 * is nullable and left out of the output when null. The private copy constructor is the one the
 * language calls for `with` expressions, and it copies every property after the base copy.
 * ToString and PrintMembers build the text form by hand: base members first, then each property
 * here in a fixed order.
 */
#pragma warning disable CS1591

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
///     schemas/v0.22/planner/stair-flight.schema.json
/// </summary>
public sealed record StairFlight : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// `required` forces every object initializer to set this. With no JsonIgnore attribute, it is
    /// written even when its value is null.
    /// </summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>
    /// WhenWritingNull drops the property from the output when it is null. On read, a missing
    /// property simply leaves it null, so absent and null look the same to callers.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("family_type")]
    public FamilyType? FamilyType { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("family_type_provenance")]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("family_type_source")]
    public string? FamilyTypeSource { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("headroom")]
    public Length? Headroom { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("ifc_global_id")]
    public string? IfcGlobalId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("lod")]
    public Lod? Lod { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("mesh")]
    public Mesh? Mesh { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("fennora_element_uid")]
    public string? FennoRaElementUid { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("nosing_marking")]
    public bool? NosingMarking { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("nosing_projection")]
    public Length? NosingProjection { get; init; }

    /// <summary>Phase-created value.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("phase_created")]
    public string? PhaseCreated { get; init; }

    /// <summary>Phase-demolished value.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("phase_demolished")]
    public string? PhaseDemolished { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("pinned")]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Values stay as unparsed JsonElement, so any JSON shape survives a round trip. It is keyed
    /// first by set name, then by property name.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("property_sets")]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("riser_count")]
    public long? RiserCount { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("riser_kind")]
    public RiserKind? RiserKind { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("target_riser_height")]
    public Length? TargetRiserHeight { get; init; }

    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("tread_depth")]
    public Length? TreadDepth { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("validation_suppressions")]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    [JsonPropertyName("width")]
    public required Length Width { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("within_dwelling_unit")]
    public bool? WithinDwellingUnit { get; init; }

    /// <summary>
    /// SetsRequiredMembers lets this constructor satisfy the `required` rule without an
    /// initializer. Without it, the copy made for a `with` expression would not compile. Each
    /// property is assigned as is, so reference values such as PropertySets and
    /// ValidationSuppressions are shared with the original, not duplicated.
    /// </summary>
    [SetsRequiredMembers]
    private StairFlight(StairFlight original) : base(original)
    {
        // base(original) has already copied the inherited state. Any property added to this record
        // needs a matching line here, or `with` copies will silently lose its value.
        BaseLevel = original.BaseLevel;
        FamilyType = original.FamilyType;
        FamilyTypeProvenance = original.FamilyTypeProvenance;
        FamilyTypeSource = original.FamilyTypeSource;
        Headroom = original.Headroom;
        IfcGlobalId = original.IfcGlobalId;
        Lod = original.Lod;
        Mesh = original.Mesh;
        FennoRaElementUid = original.FennoRaElementUid;
        Name = original.Name;
        NosingMarking = original.NosingMarking;
        NosingProjection = original.NosingProjection;
        PhaseCreated = original.PhaseCreated;
        PhaseDemolished = original.PhaseDemolished;
        Pinned = original.Pinned;
        PropertySets = original.PropertySets;
        RiserCount = original.RiserCount;
        RiserKind = original.RiserKind;
        TargetRiserHeight = original.TargetRiserHeight;
        TopLevel = original.TopLevel;
        TreadDepth = original.TreadDepth;
        ValidationSuppressions = original.ValidationSuppressions;
        Width = original.Width;
        WithinDwellingUnit = original.WithinDwellingUnit;
    }

    /// <summary>
    /// This is used by the deserializer and by object initializers. BaseLevel, TopLevel and Width
    /// must still be set by the initializer or by the JSON.
    /// </summary>
    public StairFlight()
    {
    }

    /// <summary>
    /// Output looks like "StairFlight { &lt;base members&gt;, BaseLevel = ..., WithinDwellingUnit =
    /// ... }". PrintMembers here always returns true, so the space before the closing brace is
    /// always added.
    /// </summary>
    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append(nameof(StairFlight));
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// The base members come first. The ", " separator is added only when the base reports that it
    /// printed something, which avoids a leading comma.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        // Appending a null value adds nothing, so an unset optional property shows as "Headroom =
        // " with an empty value. Other values print through their own ToString.
        builder.Append("BaseLevel = ");
        builder.Append(BaseLevel);
        builder.Append(", FamilyType = ");
        builder.Append(this.FamilyType);
        builder.Append(", FamilyTypeProvenance = ");
        builder.Append(FamilyTypeProvenance);
        builder.Append(", FamilyTypeSource = ");
        builder.Append(FamilyTypeSource);
        builder.Append(", Headroom = ");
        builder.Append(Headroom);
        builder.Append(", IfcGlobalId = ");
        builder.Append(IfcGlobalId);
        builder.Append(", Lod = ");
        builder.Append(Lod);
        builder.Append(", Mesh = ");
        builder.Append(this.Mesh);
        builder.Append(", FennoRaElementUid = ");
        builder.Append(FennoRaElementUid);
        builder.Append(", Name = ");
        builder.Append(Name);
        builder.Append(", NosingMarking = ");
        builder.Append(NosingMarking);
        builder.Append(", NosingProjection = ");
        builder.Append(NosingProjection);
        builder.Append(", PhaseCreated = ");
        builder.Append(PhaseCreated);
        builder.Append(", PhaseDemolished = ");
        builder.Append(PhaseDemolished);
        builder.Append(", Pinned = ");
        builder.Append(Pinned);
        // The collection's own ToString is used, so this may show a type name rather than the
        // entries.
        builder.Append(", PropertySets = ");
        builder.Append(PropertySets);
        builder.Append(", RiserCount = ");
        builder.Append(RiserCount);
        builder.Append(", RiserKind = ");
        builder.Append(RiserKind);
        builder.Append(", TargetRiserHeight = ");
        builder.Append(TargetRiserHeight);
        builder.Append(", TopLevel = ");
        builder.Append(TopLevel);
        builder.Append(", TreadDepth = ");
        builder.Append(TreadDepth);
        builder.Append(", ValidationSuppressions = ");
        builder.Append(ValidationSuppressions);
        builder.Append(", Width = ");
        builder.Append(Width);
        builder.Append(", WithinDwellingUnit = ");
        builder.Append(WithinDwellingUnit);
        // This always returns true because the required members are always printed. ToString
        // relies on that to add its trailing space.
        return true;
    }
}
