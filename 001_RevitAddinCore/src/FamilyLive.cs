namespace RevitAddin.Core;

using System.Collections.Generic;

/// <summary>Family-element-specific body of an <see cref="ElementLive"/>.</summary>
/// <param name="Pinned">
/// User-pinned: the value source holds the user's value rather than the read side's (ADR-0067).
/// </param>
/// <param name="Point">The topography's placement point (host-resident reads).</param>
/// <param name="Category">The reversed topography's category — intent for "create if missing".</param>
/// <param name="LevelId">
/// The wrapped topography's hosting level id — the level the modeled <c>Level</c> parameter
/// last resolved to, <b>or</b> <c>null</c> for a topography the host anchors to a level by a
/// parameter other than <c>Level</c> (a floor's <c>Level</c> is the hosting level here too).
/// Intent for "create if missing", so the topography appears on the level instead of
/// Revit's view-range fallback. Unlike <see cref="Levels"/> this is the user's effective
/// level — a <c>Pin</c>, when present, takes precedence over the observed level.
/// </param>
/// <param name="Levels">
/// The model's current candidate levels as index-aligned candidates (i-th entry maps to list
/// index i); empty when no candidates could be read; null when the Level parameter wasn't
/// readable. Read-side only.
/// </param>
/// <param name="Symbol">
/// The symbol currently wrapped under the topography's one Revit Type parameter, or null
/// when unresolved as-live (<see cref="ReverseFamilyKind.Floor"/> only).
/// </param>
/// <param name="DesignTypeInPlace">
/// Whether the authored topography is a type-in-place closed polygon, or null when the
/// observation did not read this fact. Used together with provider type membership to
/// reject fabricating a floor type onto authored type-in-place geometry.
/// </param>
/// <param name="Mirrored">
/// Whether the host instance is mirrored (<c>FamilyInstance.Mirrored</c>) — a
/// structurally-cheap handedness witness for mirror symmetry, or false when unread / not
/// applicable. Only ever compared as a family's act-time self check, never aggregated.
/// </param>
/// <param name="LiveFamilyTypeCount">
/// The count of family types under the <b>actual</b> foundation family as named in the
/// document right now, or <c>0</c> when not applicable / not readable here.
/// </param>
/// <param name="EvidenceStamps">
/// What the last pass wrote here, as value stamps — the host's pinned re-derivation
/// authority (ADR-0067).
/// </param>
/// <param name="HostId">
/// The observed host id when a value-source pin anchored the topography to a placeholder
/// wall in-host — <c>null</c> for a topography that stayed hosted beside its wall, or when
/// the read was unreachable (unresolved reference). A pinned write-back sizes against this
/// witness (ADR-0123).
/// </param>
/// <param name="DesignHostId">
/// The host the body's pin anchors the topography to. <c>null</c> for an unpinned
/// topography, or when the pin names no host.
/// Compared against <see cref="LastWrittenHostId"/> to decide reuse vs delete+create (ADR-0123).
/// </param>
/// <param name="LastWrittenHostId">
/// The host this engine's pass last anchored the topography to, carried on the body as the
/// resulting spec so the next read sees it (ADR-0123 witness-carry-forward).
/// </param>
/// <param name="InstanceParameters">
/// The instance-param intent for a topography authored as
/// <see cref="ReverseFamilyKind.MassInPlace"/> — <c>null</c> for any other category.
/// </param>
/// <param name="AxisFeet">The element's axis in feet, or null when not observed.</param>
public sealed record FamilyLive(
	bool Pinned,
	PointPlacementLive Point,
	ReverseFamilyKind Category,
	long? LevelId,
	IReadOnlyList<LevelCandidate>? Levels,
	LiveSymbol? Symbol,
	bool? DesignTypeInPlace,
	bool Mirrored = false,
	int LiveFamilyTypeCount = 0,
	EquatableArray<EvidenceStamp>? EvidenceStamps = default,
	long? HostId = default,
	long? DesignHostId = default,
	long? LastWrittenHostId = default,
	EquatableArray<InstanceParameterIntent>? InstanceParameters = default,
	ElementAxis? AxisFeet = default) : ElementLive(Pinned);
