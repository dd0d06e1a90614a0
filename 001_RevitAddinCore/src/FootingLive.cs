namespace RevitAddin.Core;

using System.Collections.Generic;

/// <summary>
/// Live-element and authored-kind body of a pad footing:
/// realization's pad target. Carries no per-instance type witness — a pad's Type is
/// never a fact (any pad type hosts either pad kind, and thickness is geometry).
/// </summary>
/// <param name="Pinned">
/// User-pinned: the value source holds the user's value rather than the read side's (ADR-0067).
/// </param>
/// <param name="IsWallFoundation">
/// The pad's observed authored kind.
/// </param>
/// <param name="Point">The topography's placement point (host-resident reads).</param>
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
/// <param name="IsPileCap">
/// Whether the host pad observed as pile-cap.
/// </param>
public sealed record FootingPadLive(
	bool Pinned,
	bool IsWallFoundation,
	PointPlacementLive Point,
	long? LevelId,
	IReadOnlyList<LevelCandidate>? Levels,
	LiveSymbol? Symbol,
	bool IsPileCap = false) : ElementLive(Pinned);

/// <summary>
/// Live-element and authored-kind body of a strip footing:
/// realization's wall-foundation target, or observation's authored wall-side witness.
/// </summary>
/// <param name="Pinned">
/// User-pinned: the value source holds the user's value rather than the read side's (ADR-0067).
/// </param>
/// <param name="IsWallFoundation">
/// The strip's observed authored kind.
/// </param>
/// <param name="WallId">
/// The wrapped <c>Wall</c>'s element id on the live host, or null when that's unavailable
/// (or for topography elements and full-fidelity observations where no live var-shaped wall
/// hosts the strip) — the body's design-scope witness re-read bridge for
/// <c>FootingStripFootingPadRealization.DispatchTarget</c>.
/// </param>
/// <param name="DesignWallId">
/// The wall this design writes — carried forward into the lookup body's
/// <see cref="WallId"/> after an engine pass so the next read sees it (ADR-0123).
/// </param>
/// <param name="LastWrittenWallId">
/// The wall this engine's pass last wrote, or null when none.
/// </param>
/// <param name="Type">
/// The wall type observed for an authored foundation, or null when absent/unresolved.
/// </param>
public sealed record FootingStripLive(
	bool Pinned,
	bool IsWallFoundation,
	long? WallId,
	long? DesignWallId,
	long? LastWrittenWallId,
	FamilySymbolInfo? Type) : ElementLive(Pinned);
