namespace RevitAddin.Core;

/// <summary>
/// The straight-wall arithmetic a pair of walls depends on: whether two wall directions are
/// parallel.
/// </summary>
public static class WallPairBay
{
    // Largest sine of the angle between two directions that still counts as parallel.
    private const double ParallelSineTolerance = 1e-9;

    /// <summary>
    /// The cross product divided by both lengths is the sine of the angle between the directions.
    /// </summary>
    public static bool AreParallel(PointXY directionA, PointXY directionB)
    {
        var length = System.Math.Sqrt(directionA.X * directionA.X + directionA.Y * directionA.Y)
            * System.Math.Sqrt(directionB.X * directionB.X + directionB.Y * directionB.Y);
        // A zero-length direction is never parallel. Opposite directions count as parallel because
        // their sine is zero.
        return length != 0
            && System.Math.Abs(directionA.X * directionB.Y - directionA.Y * directionB.X) / length
                <= ParallelSineTolerance;
    }
}
