using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// What the live model says about a ceiling: its sketch ring in feet,
/// whether the sketch can be edited and is all straight, the level it
/// sits on, the levels it could sit on, its offset, type and fire rating.
/// </summary>
public sealed record CeilingLive(
    bool Pinned,
    IReadOnlyList<PointXYZ> RingFeet,
    bool SketchEditable,
    bool SketchStraight,
    double ShortCurveToleranceFeet,
    long? LevelId,
    IReadOnlyList<LevelCandidate> Levels,
    double? HeightOffsetMeters,
    FieldMatch Type,
    double? FireRatingHours) : ElementLive(Pinned);
