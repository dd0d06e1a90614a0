/*
 * Defines an immutable record describing one curtain wall for the JSON wire format, with
 * snake_case keys set explicitly on each property. Three members are required (base level, family
 * type and location line), so every instance carries them. Each optional member is left out of the
 * output when null, so a payload lists only the values that were set. The marker interfaces it
 * implements expose the IFC id, phase and pinned members to code that handles those fields across
 * entity types.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Record equality compares members one by one, but list and dictionary members compare by
/// reference, so two instances with equal yet separately built lists are not equal.
/// </summary>
public sealed record CurtainWallInstance : WireEntityData, IHasIfcGlobalId, IHasPhaseCreated, IHasPhaseDemolished, IHasPinned
{
    /// <summary>
    /// Being required, it must be set in every object initializer, and System.Text.Json rejects a
    /// payload that lacks the key when reading it.
    /// </summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>
    /// WhenWritingNull only affects writing: a null offset drops the "base_offset" key, while a
    /// missing key read back simply leaves it null.
    /// </summary>
    [JsonPropertyName("base_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? BaseOffset { get; init; }

    [JsonPropertyName("elevation_profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Polygon? ElevationProfile { get; init; }

    [JsonPropertyName("family_type")]
    public required CurtainWallType FamilyType { get; init; }

    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    [JsonPropertyName("grid_overrides")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CurtainGridOverrides? GridOverrides { get; init; }

    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Nullable so that "unknown" and "false" stay apart: false writes "is_external": false, while
    /// null writes no key at all.
    /// </summary>
    [JsonPropertyName("is_external")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsExternal { get; init; }

    /// <summary>
    /// Typed as an interface, so the concrete line, arc or ellipse shape must be resolvable by the
    /// serializer setup for this type.
    /// </summary>
    [JsonPropertyName("location_line")]
    public required ILineOrArcOrEllipse LocationLine { get; init; }

    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("panel_facets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CurtainPanelFacet>? PanelFacets { get; init; }

    [JsonPropertyName("panel_overrides")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CurtainPanelOverride>? PanelOverrides { get; init; }

    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>
    /// Maps property set names to named values held as raw JsonElement, so values are kept as
    /// received rather than converted to .NET types.
    /// </summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.Text.Json.JsonElement>>? PropertySets { get; init; }

    [JsonPropertyName("resolved_curved_joint_rejection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ResolvedCurvedJointRejection { get; init; }

    /// <summary>
    /// The U and V anchor lists are independent and either may be null on its own.
    /// </summary>
    [JsonPropertyName("resolved_u_grid_anchors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Point>? ResolvedUGridAnchors { get; init; }

    [JsonPropertyName("resolved_v_grid_anchors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Point>? ResolvedVGridAnchors { get; init; }

    [JsonPropertyName("top_level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Level? TopLevel { get; init; }

    [JsonPropertyName("top_offset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Offset? TopOffset { get; init; }

    [JsonPropertyName("unconnected_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? UnconnectedHeight { get; init; }

    /// <summary>
    /// When null the key is left out, which is written differently from an empty list, since an
    /// empty list still writes "validation_suppressions": [].
    /// </summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }
}
