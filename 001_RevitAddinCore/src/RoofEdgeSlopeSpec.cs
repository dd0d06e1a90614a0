namespace RevitAddin.Core;

/// <summary>
/// One roof edge's slope definition: the edge, whether it defines a slope,
/// the slope ratio and the plate offset from the base.
/// </summary>
public readonly record struct RoofEdgeSlopeSpec(
    int EdgeIndex,
    bool DefinesSlope,
    double SlopeRatio,
    double PlateOffsetFromBaseMeters = 0);
