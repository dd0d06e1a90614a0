// Stand-in for the native point-cloud library (PointStreamCLI): a triangle mesh (xyz floats, 3 indices per triangle)
// that can be written as a binary glTF (.glb) file.
using System.Text;

namespace CLI;

public class TriangleMesh
{
    private readonly float[] _vertices;
    private readonly int[] _indices;

    public TriangleMesh(float[] vertices, int[] indices, bool computeNormals)
    {
        if (vertices.Length % 3 != 0) throw new ArgumentException("vertices must hold x, y, z triples", nameof(vertices));
        if (indices.Length % 3 != 0) throw new ArgumentException("indices must hold triangles", nameof(indices));
        if (indices.Any(i => i < 0 || i >= vertices.Length / 3)) throw new ArgumentOutOfRangeException(nameof(indices));
        _vertices = vertices.ToArray();
        _indices = indices.ToArray();
    }

    public int VertexCount => _vertices.Length / 3;
    public int TriangleCount => _indices.Length / 3;

    internal IEnumerable<Vector3> Points()
    {
        for (int i = 0; i < _vertices.Length; i += 3)
            yield return new Vector3(_vertices[i], _vertices[i + 1], _vertices[i + 2]);
    }

    /// <summary>Writes the mesh as glTF 2.0 binary: one mesh, positions and 32-bit indices.</summary>
    public void saveAsGlb(string path)
    {
        var bin = new MemoryStream();
        var w = new BinaryWriter(bin);
        foreach (var f in _vertices) w.Write(f);
        int positionsLength = (int)bin.Length;
        foreach (var i in _indices) w.Write((uint)i);
        int indicesLength = (int)bin.Length - positionsLength;
        while (bin.Length % 4 != 0) w.Write((byte)0);

        var pts = Points().ToList();
        var min = pts.Count == 0 ? default : new Vector3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
        var max = pts.Count == 0 ? default : new Vector3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        string F(double d) => ((float)d).ToString("R", ci);
        string json =
            "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}]," +
            $"\"buffers\":[{{\"byteLength\":{bin.Length}}}]," +
            $"\"bufferViews\":[{{\"buffer\":0,\"byteOffset\":0,\"byteLength\":{positionsLength},\"target\":34962}},{{\"buffer\":0,\"byteOffset\":{positionsLength},\"byteLength\":{indicesLength},\"target\":34963}}]," +
            $"\"accessors\":[{{\"bufferView\":0,\"componentType\":5126,\"count\":{VertexCount},\"type\":\"VEC3\",\"min\":[{F(min.X)},{F(min.Y)},{F(min.Z)}],\"max\":[{F(max.X)},{F(max.Y)},{F(max.Z)}]}}," +
            $"{{\"bufferView\":1,\"componentType\":5125,\"count\":{_indices.Length},\"type\":\"SCALAR\"}}]}}";
        var jsonBytes = Encoding.UTF8.GetBytes(json).ToList();
        while (jsonBytes.Count % 4 != 0) jsonBytes.Add((byte)' ');

        using var file = File.Create(path);
        var o = new BinaryWriter(file);
        o.Write(0x46546C67u); // "glTF"
        o.Write(2u);
        o.Write((uint)(12 + 8 + jsonBytes.Count + 8 + bin.Length));
        o.Write((uint)jsonBytes.Count);
        o.Write(0x4E4F534Au); // "JSON"
        o.Write(jsonBytes.ToArray());
        o.Write((uint)bin.Length);
        o.Write(0x004E4942u); // "BIN\0"
        o.Write(bin.ToArray());
    }
}
