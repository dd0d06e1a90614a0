/*
 * Carries one straight stair flight as a JSON record, with each property bound to a snake_case
 * key. The base level, top level and width are required by `required` and are always written.
 * Every other property is nullable and left out of the JSON when null. `ToString` and
 * `PrintMembers` replace the record's built-in text form with an explicit one: `ToString` writes
 * the type name and braces, and `PrintMembers` fills in the base record's members and then this
 * record's members in declaration order.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Wire record for a straight staircase flight.
///
/// <para>
/// Optional properties left unset are omitted when serialised; the base level,
/// the top level and the width are required.
/// </para>
/// </summary>
public sealed record StraightStairFlight : WireEntityData, IHasIfcGlobalId,
    IHasPhaseCreated, IHasPhaseDemolished, IHasPinned, IStairFlight
{
    /// <summary>Level at the bottom of the flight (required).</summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>Run direction. Omitted when unset.</summary>
    [JsonPropertyName("direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vector? Direction { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.FamilyType"/>.</summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.FamilyTypeProvenance"/>.</summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.FamilyTypeSource"/>.</summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>Headroom. <c>null</c> = unset, serialises absent.</summary>
    [JsonPropertyName("headroom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Headroom { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.IfcGlobalId"/>.</summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.Lod"/>.</summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.Mesh"/>.</summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.FennoRaElementUid"/>.</summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.Name"/>.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// Nosing marking on top of treads. Unset serialises absent.
    /// </summary>
    [JsonPropertyName("nosing_marking")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NosingMarking { get; init; }

    /// <summary>
    /// Nosing projection. <c>null</c> = unset, serialises absent.
    /// </summary>
    [JsonPropertyName("nosing_projection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? NosingProjection { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.Origin"/>.</summary>
    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }

    /// <summary>See <see cref="IElement2.PhaseCreated"/>.</summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>See <see cref="IElement2.PhaseDemolished"/>.</summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.Pinned"/>.</summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.PropertySets"/>.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>Number of risers. Omitted when unset.</summary>
    [JsonPropertyName("riser_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? RiserCount { get; init; }

    /// <summary>
    /// Riser kind. Omitted when unset.
    /// </summary>
    [JsonPropertyName("riser_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RiserKind? RiserKind { get; init; }

    /// <summary>Target riser height. Omitted when unset.</summary>
    [JsonPropertyName("target_riser_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TargetRiserHeight { get; init; }

    /// <summary>Level at the top of the flight (required).</summary>
    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }

    /// <summary>Tread depth. Omitted when unset.</summary>
    [JsonPropertyName("tread_depth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TreadDepth { get; init; }

    /// <summary>
    /// Validation suppressions attached to the element. Omitted when unset.
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>See <see cref="IStairFlight.Width"/>.</summary>
    [JsonPropertyName("width")]
    public required Length Width { get; init; }

    /// <summary>See <see cref="CommonOptionalProperties.WithinDwellingUnit"/>.</summary>
    [JsonPropertyName("within_dwelling_unit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WithinDwellingUnit { get; init; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // Builds the text as "StraightStairFlight { members }". The type name is a fixed literal
        // rather than read from the runtime type, which holds because the record is sealed.
        var builder = new StringBuilder();
        builder.Append("StraightStairFlight");
        builder.Append(" { ");
        // The return value of `PrintMembers` says whether anything was written. With members the
        // output ends "... WithinDwellingUnit = True }"; with none it would be
        // "StraightStairFlight { }".
        if (PrintMembers(builder))
        {
            // Keeps a space between the last member and the closing brace. This override of
            // `PrintMembers` always returns true, so the space is always added here.
            builder.Append(' ');
        }

        // The closing brace is appended in both branches, so the braces always balance whatever
        // `PrintMembers` wrote.
        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The base record's members come first. The ", " separator goes in only when the base
        // reports that it wrote something, so a base with nothing to print does not leave a
        // leading comma before "BaseLevel".
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        // The members follow property declaration order, not JSON key order or grouping. That is
        // why "FennoRaElementUid" sits between "Mesh" and "Name" and "TopLevel" sits far from
        // "BaseLevel". A new property must get its own label and `Append` pair here, or it will
        // not appear in the text.
        builder.Append("BaseLevel = ");
        builder.Append(BaseLevel);
        builder.Append(", Direction = ");
        // `StringBuilder.Append` writes nothing for a null argument, so unset optionals appear as
        // a bare label such as "Direction = " rather than the word null. This holds for every
        // nullable member below.
        builder.Append(Direction);
        builder.Append(", FamilyType = ");
        builder.Append(FamilyType);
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
        builder.Append(Mesh);
        builder.Append(", FennoRaElementUid = ");
        builder.Append(FennoRaElementUid);
        builder.Append(", Name = ");
        builder.Append(Name);
        builder.Append(", NosingMarking = ");
        // The nullable bool is boxed when appended. A set value prints as "True" or "False", and
        // an unset one prints as an empty value.
        builder.Append(NosingMarking);
        builder.Append(", NosingProjection = ");
        builder.Append(NosingProjection);
        builder.Append(", Origin = ");
        builder.Append(Origin);
        builder.Append(", PhaseCreated = ");
        builder.Append(PhaseCreated);
        builder.Append(", PhaseDemolished = ");
        builder.Append(PhaseDemolished);
        builder.Append(", Pinned = ");
        builder.Append(Pinned);
        builder.Append(", PropertySets = ");
        // The dictionary is appended as a single object through its own `ToString`. This method
        // does not walk the nested property-set entries, so their keys and `JsonElement` values
        // are not listed.
        builder.Append(PropertySets);
        builder.Append(", RiserCount = ");
        builder.Append(RiserCount);
        builder.Append(", RiserKind = ");
        builder.Append(RiserKind);
        builder.Append(", TargetRiserHeight = ");
        builder.Append(TargetRiserHeight);
        builder.Append(", TopLevel = ");
        // `TopLevel` is required, like `BaseLevel` and `Width`, so for a record built with an
        // initialiser it is expected to be non-null. Its text comes from the level's own
        // `ToString`.
        builder.Append(TopLevel);
        builder.Append(", TreadDepth = ");
        builder.Append(TreadDepth);
        builder.Append(", ValidationSuppressions = ");
        // The suppression list is also appended as one object through its own `ToString`, not item
        // by item.
        builder.Append(ValidationSuppressions);
        builder.Append(", Width = ");
        builder.Append(Width);
        builder.Append(", WithinDwellingUnit = ");
        // No separator follows the last member; the caller, `ToString`, adds the trailing space
        // before the closing brace.
        builder.Append(WithinDwellingUnit);
        // Always reports that members were written, because the required members are printed
        // unconditionally. A derived `PrintMembers` or this record's `ToString` can therefore
        // always add a separator after this output.
        return true;
    }
}
