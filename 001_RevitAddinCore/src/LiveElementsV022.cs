using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Live forms for the v0.22 direct payloads. Separate from LiveElements.cs per
/// ADR-002. See: LINES_Architecture_and_Plugin_Portability_v0.22_Proposal.md §1.5.
/// </summary>

// ---------------------------------------------------------------------------
// DIRECT: RoofOpening — slab perimeter opening whose outer ring and optional
// wall cut are sent separately rather than inferred from a ceiling.
// ---------------------------------------------------------------------------

/// <summary>
/// Live read of one none-expression DIRECT <c>slab_opening</c>. The exporter sets
/// the payload's <c>host_id</c> to the HOST SLAB's id; the Revit add-in sets
/// <paramref name="HostId"/> to the EXISTING Floor it claims (the
/// RoofOpeningLiveTracker projection already guarding the add-in's accepted-live
/// repair sweep). Distinct from the exporter's
/// <c>slab_opening_live_tracker.HoleLink.LastWrittenHostId</c>, which names the
/// VOID proper — never sent over the wire.
/// <para>
/// DIRECT means no source ceiling: the ring traces the slab edge, not a ceiling
/// hole. The exporter gathers candidate walls at the HOST SLAB's level (via
/// level_hosts); when exactly one qualifying hole wall is present it gives CutsWall
/// = true with a WallCut; otherwise CutsWall = false and WallCut = null.
/// </para>
/// </summary>
public sealed record SlabOpeningLive(
    bool Pinned,
    long? HostId,
    long? DesignHostId,
    long? LastWrittenHostId,
    bool CutsWall,
    IReadOnlyList<PointXYZ> RingFeet,
    double ShortCurveToleranceFeet,
    long? HostLevelId = null,
    IReadOnlyList<LevelCandidate>? Levels = null,
    WallCutFeet? WallCut = null,
    bool UnchangedSinceAccepted = false) : ElementLive(Pinned)
{
    /// <summary>
    /// Exporter host-slab id correlation — payload.host_id. The repair
    /// projection looks up this slab to decide whether the write should
    /// claim the live host or the live void.
    /// </summary>
    public long? HostId { get; init; } = HostId;
    /// <summary>
    /// The host Floor id the exporter designed this connection to touch —
    /// payload.design_host_id, the authoritative update/supersede safeguard.
    /// </summary>
    public long? DesignHostId { get; init; } = DesignHostId;
    /// <summary>
    /// The host Floor id THIS export wrote last time
    /// (payload.last_written_host_id) — the repair-eligible-link rule's own
    /// field, distinct in origin from the exporter's host_id.
    /// </summary>
    public long? LastWrittenHostId { get; init; } = LastWrittenHostId;

    /// <summary>
    /// True when exactly one qualifying hole wall at the slab's level was found
    /// and a WallCut block accompanies this payload. False otherwise (zero,
    /// ambiguous, non-vertical, or wall apex not reaching slab — all null
    /// CutsWall cases from the exporter's three-way).
    /// </summary>
    public bool CutsWall { get; init; } = CutsWall;

    /// <summary>
    /// Outer slab ring in FEET. Traces the floor's element edge (unlike a
    /// ceiling-inherited hole ring, which is offset inward by cladding).
    /// Only explicit-vertex CW rings are applied; Revit recorded_geometry is
    /// diagnostic for this signal type. See §1.2.
    /// </summary>
    public IReadOnlyList<PointXYZ> RingFeet { get; init; } = RingFeet;

    /// <summary>
    /// ShortCurveTol in feet from the exporter's rounded METERS metadata
    /// field; read-only metadata in the add-in's feet-native profile loop.
    /// </summary>
    public double ShortCurveToleranceFeet { get; init; } = ShortCurveToleranceFeet;

    /// <summary>
    /// payload.metadata.host_level_id — the host slab's level id; selects the
    /// targeted temporary sketch-plane level on the wire.
    /// </summary>
    public long? HostLevelId { get; init; } = HostLevelId;
    /// <summary>The Revit levels as ids plus elevation — payload.metadata.levels.</summary>
    public IReadOnlyList<LevelCandidate>? Levels { get; init; } = Levels;

    /// <summary>Wall parameters — null when CutsWall is false.</summary>
    public WallCutFeet? WallCut { get; init; } = WallCut;

    /// <summary>
    /// Request flag for this exact payload instance: accepted epoch plus
    /// sender-time locator identity (span/hash), no whole-slab ring or angle
    /// comparison and no builder normalization — the add-in declares the
    /// repair safe before the time-aware sweep.
    /// </summary>
    public bool UnchangedSinceAccepted { get; init; } = UnchangedSinceAccepted;
}

// ---------------------------------------------------------------------------
// DIRECT: RoomSeparator — room partition. Window sill stations are owned by the
// paired, separately pinned exporter in construction.py.
// ---------------------------------------------------------------------------

/// <summary>
/// Live read of one none-expression DIRECT <c>room_separator</c>. The wire
/// carries no manual thickness or placement; create derives identity placement
/// on a variable-offset/tilted centerline and paired writeback supplies length.
/// </summary>
public sealed record RoomSeparatorLive(
    bool Pinned,
    ElementAxis? PlanAxisFeet,
    long? LevelId,
    IReadOnlyList<LevelCandidate> Levels) : ElementLive(Pinned)
{
    /// <summary>
    /// This explicit init property replaces the one the record would otherwise generate for the
    /// positional parameter. The "= PlanAxisFeet" initializer is therefore the only thing that
    /// stores the constructor argument, and without it the axis stays null on every snapshot. Null
    /// is an accepted value. The property takes part in the record's value equality and its
    /// Deconstruct, and a with-expression can replace it while copying LevelId and Levels
    /// unchanged.
    /// </summary>
    public ElementAxis? PlanAxisFeet { get; init; } = PlanAxisFeet;
    /// <summary>
    /// payload.level_id — the EDITOR view's level (inherited from
    /// WallDirectives' level_id contract).
    /// </summary>
    public long? LevelId { get; init; } = LevelId;
    /// <summary>
    /// The explicit, line-bearing Level choices — see WallLive. Feeds the add
    /// LevelChoice; present for any line-bearing slug (add-time level_type tags).
    /// </summary>
    public IReadOnlyList<LevelCandidate> Levels { get; init; } = Levels;
}

// ---------------------------------------------------------------------------
// DIRECT: Roof — flat/level-constant roof in phase 1. Slope and tapered edges
// are typed unsupported facts, not omitted.
// ---------------------------------------------------------------------------

/// <summary>
/// Live read of one none-expression DIRECT <c>roof</c> or
/// <c>inverse_pitch_roof</c>. DIRECT rings traverse the overhang edge (mesh
/// edge, Gate 1). Slope and tapered plate edges are UNSUPPORTED in phase 1 —
/// the exporter suppresses overlap and writes COMPLETE unsupported_features
/// carrier digests regardless.
/// </summary>
public sealed record RoofLive(
    bool Pinned,
    IReadOnlyList<PointXYZ> FootprintFeet,
    double ShortCurveToleranceFeet,
    long? LevelId,
    IReadOnlyList<LevelCandidate> Levels,
    double? BaseOffsetMeters,
    FieldMatch Type,
    double? FireRatingHours,
    IReadOnlyList<RoofEdgePlateOffset>? PlateOffsets = null,
    IReadOnlyList<RoofSlopedEdge>? SlopedEdges = null,
    IReadOnlyList<RoofGlazingStations>? GlazingStations = null) : ElementLive(Pinned)
{
    /// <summary>
    /// Outer ring in FEET. DIRECT slugs traverse the overhang edge (mesh edge,
    /// Gate 1); the consumer resolves no OUTSIDE loop orientation. Phase 1 is
    /// flat/level-constant only — DIRECT rings bypass the wall-side
    /// FootprintDevLines gate. See §1.2.
    /// </summary>
    public IReadOnlyList<PointXYZ> FootprintFeet { get; init; } = FootprintFeet;
    /// <summary>
    /// ShortCurveTol in feet from the exporter's rounded METERS metadata
    /// field; read-only metadata in the add-in's feet-native profile loop.
    /// </summary>
    public double ShortCurveToleranceFeet { get; init; } = ShortCurveToleranceFeet;

    /// <summary>
    /// The selected sketch level: directive id > mesh top-face height > lowest
    /// line-bearing Level. Nonmatching identity fails closed, retaining version
    /// 1's legacy total-thickness null probe with its warning. See WallLive.
    /// </summary>
    public long? LevelId { get; init; } = LevelId;
    /// <summary>
    /// The explicit, line-bearing Level choices — see WallLive. Feeds the add
    /// LevelChoice; present for any line-bearing slug (add-time level_type tags).
    /// </summary>
    public IReadOnlyList<LevelCandidate> Levels { get; init; } = Levels;

    /// <summary>
    /// FloorLive base-offset field, inherited; placement derived from
    /// Levels.Single(id == LevelId).ElevationMeters + this (Max-deck
    /// epsilon rule).
    /// </summary>
    public double? BaseOffsetMeters { get; init; } = BaseOffsetMeters;
    /// <summary>
    /// This is a required positional member. It sits between BaseOffsetMeters and FireRatingHours,
    /// ahead of the optional tail that defaults to null, so moving it changes positional
    /// construction and deconstruction for every caller. Like the other redeclared members, it
    /// depends on the "= Type" initializer, and dropping that silently discards the passed
    /// FieldMatch and leaves its default value. Being init-only, it is fixed once the snapshot is
    /// built and changes only through a with-expression.
    /// </summary>
    public FieldMatch Type { get; init; } = Type;
    /// <summary>Parameter 3538… present only when directives matched FireRating.</summary>
    public double? FireRatingHours { get; init; } = FireRatingHours;

    /// <summary>
    /// v0.24: per-edge AttachTopBottom extension, in FEET — the consumer
    /// side of ADR-015. Each entry names one eave edge (index-aligned to
    /// FootprintFeet, same winding) and its AttachTopBottomOffsetFeet
    /// magnitude; CLOSED only. Null or empty when the footprint has no
    /// edges— exporters always emit an entry per edge, flat zero when
    /// unset (null-suppression of all-zero vectors is a pre-launch follow-
    /// up, same as LabelOffset). Entries matched to non-edges, duplicated,
    /// or non-finite CLOSED the same tick each way.
    /// </summary>
    public IReadOnlyList<RoofEdgePlateOffset>? PlateOffsets { get; init; } = PlateOffsets;

    /// <summary>
    /// v0.24/v0.25: per-edge outward-direction signed rise, in FEET — the
    /// build-side plane-fit of the sender's expression (ADR-015, F10d).
    /// Positive rises away from the footprint centroid; negative dips;
    /// each consumer's op axiom converts direction to sign at build
    /// (Tarification side +z, Optimizer sign-flip). Null when the payload
    /// carries no slope intent.
    /// </summary>
    public IReadOnlyList<RoofSlopedEdge>? SlopedEdges { get; init; } = SlopedEdges;

    /// <summary>
    /// Glazing-curb stations, AUTHORITATIVE REPLACE (MEP-STANDARD-INTAKE-CONTRACT
    /// §4.2): when non-null the entry set replaces the operator-authored
    /// list OUTRIGHT. The consumer clears every line-matched
    /// "Glazing Curb Roof Projection Station" row and serializes the
    /// wire rows fresh (FormulaBuilder.DoubleArray with the unit-tagged
    /// numbers multiplied by ProfileUnit.MM.factor); an empty set (wire
    /// [] …) clears the parameter. Null = the payload carries no
    /// GlazingStations field (the older-VM backward-compat path).
    /// </summary>
    public IReadOnlyList<RoofGlazingStations>? GlazingStations { get; init; } = GlazingStations;
}
