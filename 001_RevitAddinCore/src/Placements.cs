/*
 * Declares immutable record types that carry placement and live state for framing, MEP curve and
 * hosted elements, and gives MepSection a tolerant size comparison.
 */
using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

public sealed record FramingRawPlacement(
    FramingZJustification? Justification,
    ElementAxis? CurveFeet,
    FramingCentroidOffset Offset,
    IReadOnlyList<LevelCandidate> Levels
);
public readonly record struct MepLiveJoint(int ConnectorIndex, string Peer);
public sealed record MepCurveLive(
    bool Pinned,
    ElementAxis? AxisFeet,
    long? LevelId,
    IReadOnlyList<LevelCandidate> Levels,
    MepTypeCandidate? Type,
    IReadOnlyList<MepTypeCandidate> Types,
    MepSection Section,
    MepSection Insulation,
    string? SystemTypeName,
    IReadOnlyList<MepTypeCandidate> SystemTypes,
    IReadOnlyList<MepLiveJoint> Joints,
    IReadOnlySet<string> BoundPeers
) : ElementLive(Pinned)
{
    public bool CanDisconnectFixtureJoints { get; init; }
    public EquatableArray<EvidenceStamp>? SystemEvidence { get; init; }
    public string? OutsideItsSystem { get; init; }
}
public readonly record struct MepSection(double? Diameter, double? Width, double? Height)
{
    /// <summary>
    /// Sections match only when diameter, width and height each pass Close, so a size set on one
    /// side and missing on the other fails.
    /// </summary>
    public bool Same(MepSection other) =>
        Close(Diameter, other.Diameter) && Close(Width, other.Width) && Close(Height, other.Height);

    /// <summary>
    /// Two present values match within 1e-6, so 2.0 and 2.0000005 match. Otherwise a == b holds
    /// only when both are null, so null never matches 0.
    /// </summary>
    private static bool Close(double? a, double? b) =>
        a is { } x && b is { } y ? Math.Abs(x - y) <= 1e-6 : a == b;
}
public sealed record HostedPlacement(long? HostId, PointXYZ? PointFeet);
