namespace RevitAddin.Core;

/// <summary>
/// How one framing element sits in its Z: its justification, whole or per end, its offsets, its depth,
/// its cross-section rotation, and whether its axis is level.
/// </summary>
public sealed record FramingZPlacement(
    FramingZJustification? Justification,
    bool IndependentEnds,
    FramingZJustification? StartJustification,
    FramingZJustification? EndJustification,
    double ZOffsetMeters,
    double StartZOffsetMeters,
    double EndZOffsetMeters,
    double? DepthMeters,
    double CrossSectionRotationRadians,
    bool AxisIsLevel);
