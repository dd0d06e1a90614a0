// Stand-in for the product UI library (UIComponents): a 3D vector of the data models (metres).
namespace UIComponents;

public struct Vec3
{
    public double X;
    public double Y;
    public double Z;

    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
}
