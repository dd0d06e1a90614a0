/*
 * Maps a family kind, a covering flag and an optional logical kind to a FamilyReverseFieldPlan.
 * The plan names the placement field, the z frame and the level references, and says which
 * optional field groups to emit. A logical kind of "family" or "elevator" is checked first and
 * overrides the kind. The plans share the static level-ref lists below, so every plan of one shape
 * holds the same list instance.
 */
namespace RevitAddin.Core;

public static class FamilyReversePlacement
{
    /// <summary>
    /// Columns are the only plans with two level refs, read from the base and top level parameters.
    /// </summary>
    private static readonly IReadOnlyList<ReverseLevelRef> ColumnLevels =
        new[] { new ReverseLevelRef("base_level", ReverseLevelSource.BaseLevelParam), new ReverseLevelRef("top_level", ReverseLevelSource.TopLevelParam) };
    private static readonly IReadOnlyList<ReverseLevelRef> ReferenceLevel =
        new[] { new ReverseLevelRef("level", ReverseLevelSource.ReferenceLevelThenInstance) };
    /// <summary>
    /// Has the same source as ReferenceLevel but writes to "base_level" instead of "level"; only
    /// the Elevator kind uses it.
    /// </summary>
    private static readonly IReadOnlyList<ReverseLevelRef> BaseReferenceLevel =
        new[] { new ReverseLevelRef("base_level", ReverseLevelSource.ReferenceLevelThenInstance) };
    private static readonly IReadOnlyList<ReverseLevelRef> FamilyLevel =
        new[] { new ReverseLevelRef("level", ReverseLevelSource.InstanceLevel) };
    /// <summary>
    /// Used only for the "elevator" logical kind, which reads the instance level rather than the
    /// reference level that the Elevator kind uses.
    /// </summary>
    private static readonly IReadOnlyList<ReverseLevelRef> ElevatorLevel =
        [new ReverseLevelRef("base_level", ReverseLevelSource.InstanceLevel)];
    private static readonly IReadOnlyList<ReverseLevelRef> NoLevels = Array.Empty<ReverseLevelRef>();

    /// <summary>
    /// Whether this family kind has a fixed category.
    /// </summary>
    public static bool CategoryIsFixed(ReverseFamilyKind kind)
        => kind is ReverseFamilyKind.Column or ReverseFamilyKind.Footing;

    /// <summary>
    /// isCovering matters only in the default branch. For example, Plan(Column, false, "family")
    /// gives "location", PointVerbatim, FamilyLevel and rotation without structural dimensions,
    /// while Plan(Column, false) gives ColumnLevels with both rotation and structural dimensions.
    /// </summary>
    public static FamilyReverseFieldPlan Plan(ReverseFamilyKind kind, bool isCovering, string? logicalKind = null)
    {
        // The comparison is ordinal and case-sensitive, so "Family" or null falls through to the
        // kind switch.
        if (logicalKind == "family" || logicalKind == "elevator")
            return new FamilyReverseFieldPlan(
                logicalKind == "elevator" ? "origin" : "location",
                kind == ReverseFamilyKind.Column ? ReverseZFrame.PointVerbatim : ReverseZFrame.PointWorldRelative,
                logicalKind == "elevator" ? ElevatorLevel : FamilyLevel,
                EmitRotation: logicalKind == "family", EmitCoveringFields: false, EmitStructuralDimensions: false);

        // Any kind not listed takes the default arm, which emits covering fields even when
        // isCovering is false and uses isCovering only to choose "origin" over "location".
        return kind switch
        {
            ReverseFamilyKind.Column => new FamilyReverseFieldPlan("location", ReverseZFrame.PointVerbatim, ColumnLevels,
                EmitRotation: true, EmitCoveringFields: false, EmitStructuralDimensions: true),

            ReverseFamilyKind.Framing => new FamilyReverseFieldPlan("location_line", ReverseZFrame.LineWorldRelative, ReferenceLevel,
                EmitRotation: false, EmitCoveringFields: false, EmitStructuralDimensions: true),

            ReverseFamilyKind.Footing => new FamilyReverseFieldPlan("location", ReverseZFrame.PointWorldRelative, ReferenceLevel,
                EmitRotation: false, EmitCoveringFields: false, EmitStructuralDimensions: false),

            ReverseFamilyKind.Elevator => new FamilyReverseFieldPlan("origin", ReverseZFrame.PointWorldRelative, BaseReferenceLevel,
                EmitRotation: false, EmitCoveringFields: false, EmitStructuralDimensions: false),

            // Hosted openings carry no placement field.
            ReverseFamilyKind.Door or ReverseFamilyKind.Window => new FamilyReverseFieldPlan(null,
                ReverseZFrame.Opening, NoLevels,
                EmitRotation: false, EmitCoveringFields: false, EmitStructuralDimensions: false),

            _ => new FamilyReverseFieldPlan(isCovering ? "origin" : "location", ReverseZFrame.PointWorldRelative,
                ReferenceLevel, EmitRotation: false, EmitCoveringFields: true, EmitStructuralDimensions: false),
        };
    }
}
