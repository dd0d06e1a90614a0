// Stand-in for Revit's API (Autodesk.Revit.DB): one triangle of a tessellated shell, by vertex index.
namespace Autodesk.Revit.DB;

public partial class TriangleInShellComponent
{
    internal TriangleInShellComponent(int a, int b, int c) { VertexIndex0 = a; VertexIndex1 = b; VertexIndex2 = c; }

    public int VertexIndex0 { get; }
    public int VertexIndex1 { get; }
    public int VertexIndex2 { get; }
}
