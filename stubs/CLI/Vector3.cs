// Stand-in for the native point-cloud library (PointStreamCLI): a 3D vector.
namespace CLI;

public struct Vector3
{
    public double X;
    public double Y;
    public double Z;

    public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator *(Vector3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(double s, Vector3 a) => a * s;

    public double Dot(Vector3 o) => X * o.X + Y * o.Y + Z * o.Z;
    public Vector3 Cross(Vector3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double Length() => Math.Sqrt(Dot(this));
    public Vector3 Normalized() { var l = Length(); return l > 0 ? this * (1.0 / l) : this; }
    public override string ToString() => $"({X}, {Y}, {Z})";
}
