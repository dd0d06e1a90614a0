namespace RevitAddin.Core;

/// <summary>
/// When a change that removes real layering is a mistake rather than a cleanup, and who must say so.
/// </summary>
public static class MassDeleteBreaker
{
    /// <summary>Deletes below this count are ordinary: a small honest cleanup is never interrupted.</summary>
    public const int MinimumDeletes = 10;

    /// <summary>
    /// The factor the delete count is multiplied by before it is compared with the bound elements, which
    /// puts the bar at half of them.
    /// </summary>
    public const int BoundElementsPerDelete = 2;

    /// <summary>
    /// Whether <paramref name="deletes"/> of <paramref name="boundCount"/> bound elements is a change to
    /// question before applying.
    /// </summary>
    /// <remarks>
    /// The bar is both a floor — ten or more deletes, so nobody is interrupted for a small change — and a
    /// half, taken against the elements the breaker bound rather than the elements the model holds: a
    /// model holding another design's elements has to stay willing to change its own at the ordinary rate.
    /// </remarks>
    public static bool Trips(int deletes, int boundCount) =>
        deletes >= MinimumDeletes && deletes * BoundElementsPerDelete > boundCount;
}
