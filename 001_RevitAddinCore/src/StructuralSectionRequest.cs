namespace RevitAddin.Core;

/// <summary>What a structural column, brace or beam request settles against:
/// the authored width and depth, an optional I-section profile, whether a
/// rectangular section is required, and the requested material class.
/// </summary>
public sealed record StructuralSectionRequest(
    double WidthMeters,
    double DepthMeters,
    ISectionDimensions? ISection,
    bool Rectangle,
    StructuralMaterialClass? Material);
