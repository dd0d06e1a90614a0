// Stand-in for the native point-cloud library (PointStreamCLI): an axis-aligned box.
namespace CLI;

public class BoundingBox
{
    public Vector3 mMin;
    public Vector3 mMax;

    public BoundingBox(Vector3 min, Vector3 max) { mMin = min; mMax = max; }

    public Vector3 center() => (mMin + mMax) * 0.5;

    public bool contains(Vector3 p) =>
        p.X >= mMin.X && p.X <= mMax.X && p.Y >= mMin.Y && p.Y <= mMax.Y && p.Z >= mMin.Z && p.Z <= mMax.Z;

    internal static BoundingBox Of(IEnumerable<Vector3> points)
    {
        bool any = false;
        Vector3 min = default, max = default;
        foreach (var p in points)
        {
            if (!any) { min = max = p; any = true; continue; }
            min = new Vector3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Vector3(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        return new BoundingBox(min, max);
    }
}
