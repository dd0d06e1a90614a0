// Stand-in for Revit's API (Autodesk.Revit.DB): how finely a solid is tessellated (the stand-in's solids are
// planar, so every level of detail gives the same triangles).
namespace Autodesk.Revit.DB;

public partial class SolidOrShellTessellationControls
{
    public double LevelOfDetail { get; set; } = -1;
    public double Accuracy { get; set; } = 0.01;
    public double MinAngleInTriangle { get; set; }
    public double MinExternalAngleBetweenTriangles { get; set; } = 2 * Math.PI;
}
