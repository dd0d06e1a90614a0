namespace RevitAddin.Core;

/// <summary>A plain 3-D vector (or point) with the arithmetic the overlay and mesh geometry use.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public double Length => Math.Sqrt((X * X) + (Y * Y) + (Z * Z));

    public Vec3 Plus(Vec3 other) => new(X + other.X, Y + other.Y, Z + other.Z);

    public Vec3 Minus(Vec3 other) => new(X - other.X, Y - other.Y, Z - other.Z);

    public Vec3 Scaled(double factor) => new(X * factor, Y * factor, Z * factor);

    public double Dot(Vec3 other) => (X * other.X) + (Y * other.Y) + (Z * other.Z);

    public Vec3 Cross(Vec3 other) => new(
        (Y * other.Z) - (Z * other.Y),
        (Z * other.X) - (X * other.Z),
        (X * other.Y) - (Y * other.X));

    /// <summary>The unit vector along this one; the zero vector stays zero.</summary>
    public Vec3 Normalized()
    {
        double length = Length;
        return length == 0d ? this : Scaled(1d / length);
    }
}
