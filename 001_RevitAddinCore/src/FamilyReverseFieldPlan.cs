namespace RevitAddin.Core;

/// <summary>
/// The fields to emit for a family once its placement kind is known.
/// </summary>
public sealed record FamilyReverseFieldPlan(string? PlacementField, ReverseZFrame ZFrame,
    IReadOnlyList<ReverseLevelRef> LevelRefs, bool EmitRotation, bool EmitCoveringFields,
    bool EmitStructuralDimensions);
