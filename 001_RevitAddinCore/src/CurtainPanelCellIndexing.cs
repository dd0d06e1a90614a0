namespace RevitAddin.Core;

/// <summary>
/// Turns curtain cell centroids into <c>(u, v)</c> grid indices. Each centroid is projected onto
/// the U and V directions, and the projected coordinates are clustered, so values within
/// tolerance share one index.
/// </summary>
public static class CurtainPanelCellIndexing
{
    public const double DefaultClusterToleranceMeters = 0.02;

    /// <summary>
    /// Assigns each centroid the index of its nearest U cluster and its nearest V cluster. Both
    /// are counted from the smallest projected coordinate.
    /// </summary>
    public static IReadOnlyList<(int UIndex, int VIndex)> AssignGridIndices(
        IReadOnlyList<(double X, double Y)> centroids,
        double uAngleRadians = 0.0,
        double vAngleRadians = 0.0,
        double clusterToleranceMeters = DefaultClusterToleranceMeters)
    {
        ArgumentNullException.ThrowIfNull(centroids);
        // Return before clustering, because ClusterSorted reads the first element and would throw
        // on an empty array.
        if (centroids.Count == 0) return [];
        // Grid lines are parallel, so one direction per axis serves the whole run.
        var cosU = Math.Cos(uAngleRadians);
        var sinU = Math.Sin(uAngleRadians);
        var cosV = Math.Cos(vAngleRadians);
        var sinV = Math.Sin(vAngleRadians);
        var u = new double[centroids.Count];
        var v = new double[centroids.Count];
        for (var index = 0; index < centroids.Count; index++)
        {
            var (x, y) = centroids[index];
            u[index] = x * cosU + y * sinU;
            // V is measured along the direction a quarter turn from vAngle. With both angles zero,
            // u is x and v is y.
            v[index] = -x * sinV + y * cosV;
        }
        var uClusters = ClusterSorted(u, clusterToleranceMeters);
        var vClusters = ClusterSorted(v, clusterToleranceMeters);
        var result = new (int UIndex, int VIndex)[centroids.Count];
        for (var index = 0; index < centroids.Count; index++)
            result[index] = (NearestClusterIndex(uClusters, u[index]), NearestClusterIndex(vClusters, v[index]));
        return result;
    }

    private static double[] ClusterSorted(double[] values, double tolerance)
    {
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        var clusters = new List<double>();
        var sum = sorted[0];
        var count = 1;
        var mean = sorted[0];
        for (var index = 1; index < sorted.Length; index++)
        {
            // Each value is compared to the running mean, not to the first value of the cluster.
            // With tolerance 0.02, the values 0, 0.015 and 0.03 split into two clusters: the mean
            // is 0.0075 and 0.03 - 0.0075 = 0.0225.
            if (sorted[index] - mean <= tolerance)
            {
                sum += sorted[index];
                count++;
                mean = sum / count;
            }
            else
            {
                clusters.Add(sum / count);
                sum = sorted[index];
                count = 1;
                mean = sorted[index];
            }
        }
        clusters.Add(sum / count);
        return [.. clusters];
    }

    private static int NearestClusterIndex(double[] clusters, double value)
    {
        var index = 0;
        var distance = Math.Abs(value - clusters[0]);
        for (var cluster = 1; cluster < clusters.Length; cluster++)
        {
            var candidate = Math.Abs(value - clusters[cluster]);
            // The comparison is strict, so a value equally far from two clusters gets the lower
            // index.
            if (candidate < distance)
            {
                distance = candidate;
                index = cluster;
            }
        }
        return index;
    }
}
