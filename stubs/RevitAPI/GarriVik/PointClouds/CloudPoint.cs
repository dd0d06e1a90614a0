// Stand-in for Revit's API (Autodesk.Revit.DB.PointClouds): one point as an engine hands it over (16 bytes).
using System.Runtime.InteropServices;

namespace Autodesk.Revit.DB.PointClouds;

[StructLayout(LayoutKind.Sequential)]
public partial struct CloudPoint
{
    public float X;
    public float Y;
    public float Z;
    public int Color;

    public CloudPoint(double x, double y, double z, int color) { X = (float)x; Y = (float)y; Z = (float)z; Color = color; }
}
