using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Project-structural-system block — the cheap probe's reverse-foundation enumeration
/// of the Revit project's structural architecture. v0.22.0 (C8c) ships beams + columns
/// (the structural-framing pass); floors/foundations/etc. follow when their probes
/// land. Distinct from <see cref="StructuralPlan"/> which carries all four of
/// foundations/piers/steels/concretes for the engineering-method boundary.
/// </summary>
/// <remarks>
/// Lives outside the per-level discriminated union because beams/columns aren't level-
/// scoped — a multi-storey building's columns span all levels, and beams span the roof
/// + level-2 floor plates in a single concept. The probe enumerates the whole
/// project once and parcels beams + columns into the right <c>Level.BuildingElements</c>
/// at serialise time (or holds them here as <c>BuildingElements</c>-shaped lists in a
/// future follow-up that adds Level.BuildingElements). For v0.22.0 they ride at
/// the project root.
/// </remarks>
public sealed record StructuralSystem : WireEntityData
{
    /// <summary>
    /// Horizontal <c>StructuralFraming</c> instances. Empty/omitted when the project
    /// has no framed beams at any level.
    /// </summary>
    [JsonPropertyName("beams")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<NestedBeamInstance>? Beams { get; init; }

    /// <summary>
    /// Vertical <c>StructuralColumn</c> instances. Empty/omitted when the project
    /// has no columns.
    /// </summary>
    [JsonPropertyName("columns")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ColumnInstance>? Columns { get; init; }
}
