namespace RevitAddin.Core;

/// <summary>
/// One layer of a compound assembly: its thickness, its function assignment, the material
/// name it lands on, and an optional display appearance.
/// </summary>
/// <param name="Appearance">The display appearance for the layer's material, or <c>null</c>
/// to keep the material's own.</param>
public readonly record struct CompoundLayerPlan(
    double WidthMeters,
    int FunctionAssignment,
    string MaterialName,
    MaterialAppearance? Appearance = null);
