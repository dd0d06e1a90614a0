// Stand-in for the native point-cloud library (PointStreamCLI): draws a triangle mesh's vertices.
namespace CLI;

public class MeshRenderer : RendererBase
{
    private readonly TriangleMesh _mesh;

    public MeshRenderer(TriangleMesh mesh) { _mesh = mesh; }

    public void setOrthographic(float height, float near, float far) => SetOrthographicProjection(height, height, near, far);

    public override bool empty() => _mesh.VertexCount == 0;

    public override BoundingBox boundingBox() => BoundingBox.Of(_mesh.Points());

    protected override void BuildFrame()
    {
        foreach (var p in _mesh.Points())
            Frame.Add((System.Numerics.Vector3.Transform(new System.Numerics.Vector3((float)p.X, (float)p.Y, (float)p.Z), ModelMatrix), 0xFFC0C0C0u));
    }
}
