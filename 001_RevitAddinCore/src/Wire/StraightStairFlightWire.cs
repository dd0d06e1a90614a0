using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitAddin.Core.Geometry;
using RevitAddin.Core.Json;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Wire record for a <c>StraightStairFlight</c> (DEC-049): a single straight run of a stair.
/// A multi-flight <c>Level.Stairs</c> group emits per-flight wire keyed
/// <c>stairs__{level_name}__flight_{i}</c>. Order matters for
/// <c>CanonicalJsonSerializer</c> — alphabetical property ordering keeps the diff digest
/// stable independent of in-memory declaration order.
///
/// <para><b>Hierarchy position (DEC-049, two-variant pass):</b> the canonical Python leaf
/// is <c>StairFlight</c> with a required <c>FlightIndex</c> (global index along the
/// level-stack vertical); the ABC intermediate <c>_Stair</c> absorbs flight-local emit
/// fields. This C# record ships only the <c>StraightStairFlight</c> arm at v0.22;
/// <c>SpiralStairFlight</c> lands E-phase. <c>Stairs.Serialise()</c> groups-or-inlines by
/// flight count, mirroring <c>Levels.Serialise()</c>'s pattern.</para>
/// </summary>
public sealed record StraightStairFlightWire : IStairFlightWire
{
    /// <summary>
    /// Absolute level the flight bottom sits on. Mandatory; resolved at walk through the
    /// parent <c>Serialise(…, Type storey)</c> base-walk pattern.
    /// </summary>
    [JsonPropertyName("base_level")]
    public required Level BaseLevel { get; init; }

    /// <summary>Run direction unit-vector. Optional — consumer falls back to +X.</summary>
    [JsonPropertyName("direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vector? Direction { get; init; }

    /// <summary>Resolved Revit family-type. Optional per DEC-009.</summary>
    [JsonPropertyName("family_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FamilyType? FamilyType { get; init; }

    /// <summary>Confidence-chain provenance for FamilyType.</summary>
    [JsonPropertyName("family_type_provenance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeProvenance? FamilyTypeProvenance { get; init; }

    /// <summary>Rule/default that resolved FamilyType (free-form provenance string).</summary>
    [JsonPropertyName("family_type_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FamilyTypeSource { get; init; }

    /// <summary>
    /// Designer headroom — clear vertical clearance above the tread nosing line.
    /// Feeds <c>F-S-1</c> compliance. First-class on <c>_Stair</c> per DEC-049.
    /// </summary>
    [JsonPropertyName("headroom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Headroom { get; init; }

    /// <summary>IFC GlobalId for cross-model intersection. Optional.</summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>LOD classification (driven from <c>mesh.lod_class</c>). Optional.</summary>
    [JsonPropertyName("lod")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Lod? Lod { get; init; }

    /// <summary>Per-element tessellated <c>Mesh</c>. Optional — only emitted when <c>Lod ≥ LOD100</c>.</summary>
    [JsonPropertyName("mesh")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mesh? Mesh { get; init; }

    /// <summary>lanlafen.ai element uid (Strategy A migration). Optional.</summary>
    [JsonPropertyName("fennora_element_uid")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FennoRaElementUid { get; init; }

    /// <summary>User-assigned element name (Revit Mark). Optional.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>
    /// True when the tread edge carries an explicit visual nosing demarcation strip per
    /// AS 1428.1 — distinct from the plain <c>NosingProjection</c>-bearing nosing. First-
    /// class on <c>_Stair</c> (E). Optional — only emitted when the run flags the marking.
    /// </summary>
    [JsonPropertyName("nosing_marking")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NosingMarking { get; init; }

    /// <summary>
    /// Tread nosing projection beyond the riser face — flight-local emit per DEC-049
    /// (the <c>_Stair</c> ABC is not in <c>ENTITY_DISK_PATHS</c>, so the on-disk
    /// <c>metadata.json</c> inlines this; only the YAML layer carries the ABC-level home).
    /// Feeds CSR F-S-2 (2.8% cap). First-class on <c>_Stair</c>. Optional within
    /// AIAB-format documents.
    /// </summary>
    [JsonPropertyName("nosing_projection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? NosingProjection { get; init; }

    /// <summary>World anchor — eave corner of the flight footprint at the bottom-riser plane.</summary>
    [JsonPropertyName("origin")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlacementPoint? Origin { get; init; }

    /// <summary>Phase identifier at element creation (Strategy A migration). Optional.</summary>
    [JsonPropertyName("phase_created")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseCreated { get; init; }

    /// <summary>Phase identifier at element demolition. Optional.</summary>
    [JsonPropertyName("phase_demolished")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PhaseDemolished { get; init; }

    /// <summary>True when element's spatial position is locked against drift. Optional.</summary>
    [JsonPropertyName("pinned")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Pinned { get; init; }

    /// <summary>Property sets bag. Optional. AIAB array-form is converted by the parser.</summary>
    [JsonPropertyName("property_sets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }

    /// <summary>
    /// Number of risers below the flight's top landing — DEC-049 distinguishing field
    /// for an L100+ <c>_Stair</c>. Mandatory; pins L-interp-6 (LOD-monotonicity).
    /// </summary>
    [JsonPropertyName("riser_count")]
    public required long RiserCount { get; init; }

    /// <summary>
    /// Riser vertical-face class — <c>closed</c> (punched close finish, high-wear /
    /// verandah) or <c>open</c> (residential, UNCITRAL-class LMIC — waiver of
    /// the NCC riser-closure clause sits on the caller, not this contract).
    /// Flight-local emit per DEC-049 (the <c>_Stair</c> ABC home lives in
    /// <c>_stair-yaml</c>; the on-disk <c>metadata.json</c> inlines this since
    /// <c>StairFlight</c> is not in <c>ENTITY_DISK_PATHS</c>). Optional within
    /// AIAB-format documents.
    /// </summary>
    [JsonPropertyName("riser_kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RiserKind? RiserKind { get; init; }

    /// <summary>
    /// Designer-nominated riser height target — the <i>what</i>
    /// <c>RiserCount * TargetRiserHeight</c> derives the runrise budget from. Distinct
    /// from <c>Runrise</c>, which is the <i>why</i>, the full vertical run; conflict
    /// with a stair whose <c>Runrise</c> mismatches <c>RiserCount * TargetRiserHeight</c>
    /// is <c>F-S-7</c>'s job at validation. First-class on <c>_Stair</c> per DEC-049.
    /// Optional.
    /// </summary>
    [JsonPropertyName("target_riser_height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? TargetRiserHeight { get; init; }

    /// <summary>Absolute level the flight lands on. Mandatory; resolved by the parent serialiser.</summary>
    [JsonPropertyName("top_level")]
    public required Level TopLevel { get; init; }

    /// <summary>Per-tread walking-line depth. Mandatory per DEC-049.</summary>
    [JsonPropertyName("tread_depth")]
    public required Length TreadDepth { get; init; }

    /// <summary>Per-element validation suppressions. Optional.</summary>
    [JsonPropertyName("validation_suppressions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ValidationSuppression>? ValidationSuppressions { get; init; }

    /// <summary>Clear width between the run's stringers (or rails). Mandatory.</summary>
    [JsonPropertyName("width")]
    public required Length Width { get; init; }

    /// <summary>True when element sits inside a dwelling-unit boundary. Optional.</summary>
    [JsonPropertyName("within_dwelling_unit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WithinDwellingUnit { get; init; }
}
