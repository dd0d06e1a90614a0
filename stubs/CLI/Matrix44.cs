// Stand-in for the native point-cloud library (PointStreamCLI): a 4x4 matrix, translation in m14..m34.
namespace CLI;

public struct Matrix44
{
    public double m11, m12, m13, m14;
    public double m21, m22, m23, m24;
    public double m31, m32, m33, m34;
    public double m41, m42, m43, m44;
}
