namespace RevitAddin.Core;

/// <summary>
/// Live twin of a placed curtain wall. <see cref="PlanAxisFeet"/> carries the
/// plan axis in feet, while <see cref="BaseOffsetMeters"/> /
/// <see cref="HeightMeters"/> carry metres; each keeps its own declared unit.
///
/// <para><paramref name="Type"/> may be null. <paramref name="Stations"/> and
/// <paramref name="PanelFacetDigest"/> default to null when not inspected.</para>
/// </summary>
public sealed record CurtainWallLive(
    bool Pinned,
    ElementAxis? PlanAxisFeet,
    long? BaseLevelId,
    IReadOnlyList<LevelCandidate> Levels,
    double? BaseOffsetMeters,
    double? HeightMeters,
    bool ProfileDriven,
    CurtainTypeLive? Type,
    CurtainGridStations? Stations = null,
    string? PanelFacetDigest = null) : ElementLive(Pinned);
