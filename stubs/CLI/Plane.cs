// Stand-in for the native point-cloud library (PointStreamCLI): a plane through Origin with unit Normal.
namespace CLI;

public struct Plane
{
    public Vector3 Origin;
    public Vector3 Normal;

    public Plane(Vector3 origin, Vector3 normal) { Origin = origin; Normal = normal; }
}
