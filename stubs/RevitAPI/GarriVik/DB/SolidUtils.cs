// Stand-in for Revit's API (Autodesk.Revit.DB): tessellation of a solid. Each face is triangulated; vertices shared
// by faces are merged, so a closed solid gives one closed shell (every edge used by exactly two triangles).
namespace Autodesk.Revit.DB;

public static partial class SolidUtils
{
    /// <summary>
    /// The controls argument is ignored in this stub, while Revit uses its level of detail and
    /// accuracy to set how finely the solid is tessellated.
    /// </summary>
    public static TriangulatedSolidOrShell TessellateSolidOrShell(Solid solid, SolidOrShellTessellationControls controls)
    {
        if (solid == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(solid));
        var vertices = new List<XYZ>();
        var index = new Dictionary<(long, long, long), int>();
        int IndexOf(XYZ p)
        {
            var key = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
            if (!index.TryGetValue(key, out int i)) { i = vertices.Count; vertices.Add(p); index[key] = i; }
            return i;
        }
        var triangles = new List<TriangleInShellComponent>();
        foreach (Face face in solid.Faces)
        {
            var mesh = face.Triangulate();
            for (int t = 0; t < mesh.NumTriangles; t++)
            {
                var tri = mesh.get_Triangle(t);
                int a = IndexOf(tri.get_Vertex(0)), b = IndexOf(tri.get_Vertex(1)), c = IndexOf(tri.get_Vertex(2));
                if (a != b && b != c && a != c) triangles.Add(new TriangleInShellComponent(a, b, c));
            }
        }
        if (triangles.Count == 0)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The solid has no faces to tessellate.");
        var edgeUse = new Dictionary<(int, int), int>();
        foreach (var t in triangles)
            foreach (var (u, v) in new[] { (t.VertexIndex0, t.VertexIndex1), (t.VertexIndex1, t.VertexIndex2), (t.VertexIndex2, t.VertexIndex0) })
            {
                var key = u < v ? (u, v) : (v, u);
                edgeUse[key] = edgeUse.TryGetValue(key, out int n) ? n + 1 : 1;
            }
        bool closed = edgeUse.Values.All(n => n == 2);
        // All triangles go into a single component here, whereas Revit gives one component per
        // connected shell.
        return new TriangulatedSolidOrShell(new List<TriangulatedShellComponent> { new(vertices, triangles, closed) });
    }
}
