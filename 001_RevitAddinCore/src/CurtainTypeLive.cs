
namespace RevitAddin.Core;

/// <summary>
/// Live twin of a curtain wall type. <paramref name="U"/> /
/// <paramref name="V"/> / <paramref name="Framing"/> are plain
/// <see cref="CurtainGridLive"/> / <see cref="CurtainFramingLive"/> records.
/// </summary>
public sealed record CurtainTypeLive(
    string Name,
    int Function,
    CurtainGridLive U,
    CurtainGridLive V,
    bool EmptyPanels = false,
    CurtainFramingLive? Framing = null);
