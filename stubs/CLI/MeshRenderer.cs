// Stand-in for the native point-cloud library (PointStreamCLI): draws the vertices of an OBJ mesh file
// ("v x y z" and "f a b c" lines), scaled by the given factor.
using System.Globalization;

namespace CLI;

public class MeshRenderer : RendererBase
{
    private readonly TriangleMesh _mesh;

    public MeshRenderer(string objPath, double scale)
    {
        var vertices = new List<float>();
        var indices = new List<int>();
        foreach (var raw in File.ReadLines(objPath))
        {
            var p = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length >= 4 && p[0] == "v")
                for (int i = 1; i <= 3; i++) vertices.Add((float)(double.Parse(p[i], CultureInfo.InvariantCulture) * scale));
            else if (p.Length >= 4 && p[0] == "f")
                for (int i = 2; i + 1 < p.Length; i++)
                {
                    // a polygon face is fanned into triangles; "a/b/c" keeps the vertex index
                    indices.Add(int.Parse(p[1].Split('/')[0], CultureInfo.InvariantCulture) - 1);
                    indices.Add(int.Parse(p[i].Split('/')[0], CultureInfo.InvariantCulture) - 1);
                    indices.Add(int.Parse(p[i + 1].Split('/')[0], CultureInfo.InvariantCulture) - 1);
                }
        }
        _mesh = new TriangleMesh(vertices.ToArray(), indices.ToArray(), false);
    }

    public TriangleMesh Mesh => _mesh;

    public void setOrthographic(float height, float near, float far) => SetOrthographicProjection(height, height, near, far);

    public override bool empty() => _mesh.VertexCount == 0;

    public override BoundingBox boundingBox() => BoundingBox.Of(_mesh.Points());

    protected override void BuildFrame()
    {
        foreach (var p in _mesh.Points())
            Frame.Add((System.Numerics.Vector3.Transform(new System.Numerics.Vector3((float)p.X, (float)p.Y, (float)p.Z), ModelMatrix), 0xFFC0C0C0u));
    }
}
