
namespace RevitAddin.Core;

/// <summary>
/// Live twin of a placed elevator family instance. Same placement carrier as a
/// door, with the reverse family <see cref="Category"/>, base level and symbol.
/// </summary>
public sealed record ElevatorLive(
    bool Pinned,
    PointPlacementLive Point,
    ReverseFamilyKind Category,
    long? BaseLevelId,
    IReadOnlyList<LevelCandidate> Levels,
    LiveSymbol? Symbol,
    bool? DesignTypeInPlace,
    int LiveFamilyTypeCount = 0) : ElementLive(Pinned);
