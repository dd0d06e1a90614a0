namespace RevitAddin.Core;

/// <summary>
/// What <see cref="WallStampDecision"/> needs to know about one wall: whether it is a stacked-wall
/// member or sits in a model group, the elevation profile projected from its live sketch, its
/// straight run length, and the stamp parameters it already carries (null when missing).
/// </summary>
public sealed record WallStampFacts(
    long WallId,
    bool IsStackedWallMember,
    bool IsInModelGroup,
    WallProfileProjection Projection,
    double RunLengthMeters,
    StampParameterReading? Profile,
    StampParameterReading? ProfileStatus,
    StampParameterReading? RunLength);
