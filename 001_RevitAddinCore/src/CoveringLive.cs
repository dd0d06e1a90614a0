/*
 * Immutable covering snapshot with current, design and last-written hosted placements, plus level,
 * fire rating, type and an optional host stamp.
 */
namespace RevitAddin.Core;

public sealed record CoveringLive(
    bool Pinned,
    HostedPlacement Placement,
    HostedPlacement DesignPlacement,
    HostedPlacement LastWrittenPlacement,
    long? LevelId,
    IReadOnlyList<LevelCandidate> Levels,
    double FireRatingHours,
    string CoveringType,
    string? HostKeyStamp = null)
    : ElementLive(Pinned);
