namespace RevitAddin.Core;

/// <summary>
/// One closed loop's plan outline with the ring's stored vertex count, which
/// can differ from <c>Outline.Count</c> and decides whether the loop may stand
/// as an outer boundary.
/// </summary>
/// <param name="Outline">The ring's points.</param>
/// <param name="RingVertexCount">The ring's stored vertex count.</param>
public sealed record LoopOutline(IReadOnlyList<PointXY> Outline, int RingVertexCount);
