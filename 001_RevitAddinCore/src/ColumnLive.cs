/*
 * Immutable column snapshot: pin flag, point placement, kind, optional base and top level ids and
 * offsets, level candidates, symbol, fire rating.
 */
namespace RevitAddin.Core;

public sealed record ColumnLive(
    bool Pinned,
    PointPlacementLive Point,
    ColumnKind Kind,
    long? BaseLevelId,
    long? TopLevelId,
    IReadOnlyList<LevelCandidate> Levels,
    double? BaseOffsetMeters,
    double? TopOffsetMeters,
    LiveSymbol Symbol,
    double? FireRatingHours,
    StructuralMaterialLive? Material = null)
    : ElementLive(Pinned);
