// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): what each vertex holds.
namespace Autodesk.Revit.DB.DirectContext3D;

public enum VertexFormatBits
{
    Position = 1,
    PositionColored = 2,
    PositionNormal = 3,
    PositionNormalColored = 4,
}
