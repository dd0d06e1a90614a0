// Stand-in for the native point-cloud library (PointStreamCLI): the half-space on the normal's side of a plane.
namespace CLI;

public class HalfSpace
{
    public Vector3 Origin { get; }
    public Vector3 Normal { get; }

    public HalfSpace(Vector3 origin, Vector3 normal) { Origin = origin; Normal = normal; }

    /// <summary>True when the point lies on the side the normal points to (or on the plane).</summary>
    public bool contains(Vector3 p) => (p - Origin).Dot(Normal) >= 0;
}
