namespace RevitAddin.Core;

/// <summary>Live reading of a persisted <c>DT.ParametricItem</c> well pad. The read-only sketch snapshot
/// (<see cref="PadRingFeet"/>/<see cref="SketchEditable"/>/<see cref="SketchStraight"/>) is carried
/// alongside the level, the candidate levels and the height offset.</summary>
public sealed record WindowWellLive(
    bool Pinned,
    IReadOnlyList<PointXYZ> PadRingFeet,
    bool SketchEditable,
    bool SketchStraight,
    long? LevelId,
    IReadOnlyList<LevelCandidate> Levels,
    double? HeightOffsetMeters) : ElementLive(Pinned);
