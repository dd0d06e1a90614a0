namespace RevitAddin.Core;

/// <summary>
/// The outer loop's index: the widest shoelace area, the first such on an exact
/// tie. A widest loop whose ring holds fewer than three vertices is rejected.
/// </summary>
public static class OuterBoundaryLoop
{
    /// <returns>The outer loop's index, or null when none stands.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="loops"/> is null.</exception>
    public static int? Pick(IReadOnlyList<LoopOutline> loops)
    {
        // Only a null list throws. An empty list is a valid input with no outer loop.
        ArgumentNullException.ThrowIfNull(loops);
        if (loops.Count == 0) return null;
        // The area comes from the stored outline points, not from RingVertexCount. A square
        // (0,0),(2,0),(2,2),(0,2) sums to 8, so its area is 4.
        int index = Enumerable.Range(0, loops.Count).MaxBy(index => PlanArea(loops[index].Outline));
        // Only the widest loop is checked. A narrower loop with enough vertices is never tried in
        // its place.
        return loops[index].RingVertexCount < 3 ? null : index;
    }

    /// <summary>
    /// The shoelace area over the stored outline, closing from the last point
    /// back to the first.
    /// </summary>
    private static double PlanArea(IReadOnlyList<PointXY> outline)
    {
        double sum = 0;
        for (int i = 0; i < outline.Count; i++)
        {
            PointXY a = outline[i], b = outline[(i + 1) % outline.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        // Abs makes clockwise and counter-clockwise rings compare by size alone. An empty outline
        // skips the loop and returns 0, so the modulo never divides by zero.
        return Math.Abs(sum) / 2;
    }
}
