// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): what a vertex holds.
namespace Autodesk.Revit.DB.DirectContext3D;

public enum VertexFormatBits
{
    Position = 1,
    PositionNormal = 3,
    PositionColored = 5,
    PositionNormalColored = 7,
}
