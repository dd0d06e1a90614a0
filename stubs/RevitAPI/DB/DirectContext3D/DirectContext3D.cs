// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): buffers of vertices and indices that a
// DirectContext3D server fills and flushes to the view; the host has no screen, so DrawContext keeps
// what was flushed (the last frame) for inspection.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.DirectContext3D;

public partial class VertexPositionColored
{
    public VertexPositionColored(XYZ position, ColorWithTransparency color)
    {
        Position = position;
        Color = color;
    }

    public XYZ Position { get; set; }
    public ColorWithTransparency Color { get; set; }
    public static int GetSizeInFloats() => 4;
}

public partial class IndexTriangle
{
    public IndexTriangle(int index0, int index1, int index2)
    {
        Index0 = index0;
        Index1 = index1;
        Index2 = index2;
    }

    public int Index0 { get; set; }
    public int Index1 { get; set; }
    public int Index2 { get; set; }
    public static int GetSizeInShortInts() => 3;
}

public partial class IndexLine
{
    public IndexLine(int index0, int index1)
    {
        Index0 = index0;
        Index1 = index1;
    }

    public int Index0 { get; set; }
    public int Index1 { get; set; }
    public static int GetSizeInShortInts() => 2;
}

public partial class VertexBuffer : IDisposable
{
    private readonly int _sizeInFloats;
    internal List<VertexPositionColored> Vertices { get; } = new();
    private bool _mapped;

    public VertexBuffer(int sizeInFloats) => _sizeInFloats = sizeInFloats;

    public bool IsValid() => true;

    public void Map(int sizeInFloats)
    {
        if (sizeInFloats > _sizeInFloats) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(sizeInFloats), "The buffer is smaller.");
        Vertices.Clear();
        _mapped = true;
    }

    public void Unmap() => _mapped = false;

    public VertexStreamPositionColored GetVertexStreamPositionColored()
        => _mapped ? new VertexStreamPositionColored(this, _sizeInFloats / VertexPositionColored.GetSizeInFloats())
            : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");

    public void Dispose() { }
}

public partial class VertexStreamPositionColored
{
    private readonly VertexBuffer _buffer;
    private readonly int _capacity;

    internal VertexStreamPositionColored(VertexBuffer buffer, int capacity)
    {
        _buffer = buffer;
        _capacity = capacity;
    }

    public void AddVertex(VertexPositionColored vertex)
    {
        if (_buffer.Vertices.Count >= _capacity) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The vertex buffer is full.");
        _buffer.Vertices.Add(vertex);
    }
}

public partial class IndexBuffer : IDisposable
{
    private readonly int _sizeInShortInts;
    internal List<int> Indices { get; } = new();
    private bool _mapped;

    public IndexBuffer(int sizeInShortInts) => _sizeInShortInts = sizeInShortInts;

    public bool IsValid() => true;

    public void Map(int sizeInShortInts)
    {
        if (sizeInShortInts > _sizeInShortInts) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(sizeInShortInts), "The buffer is smaller.");
        Indices.Clear();
        _mapped = true;
    }

    public void Unmap() => _mapped = false;

    public IndexStreamTriangle GetIndexStreamTriangle()
        => _mapped ? new IndexStreamTriangle(this, _sizeInShortInts) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");

    public IndexStreamLine GetIndexStreamLine()
        => _mapped ? new IndexStreamLine(this, _sizeInShortInts) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");

    public void Dispose() { }
}

public partial class IndexStreamTriangle
{
    private readonly IndexBuffer _buffer;
    private readonly int _capacity;
    internal IndexStreamTriangle(IndexBuffer buffer, int capacity)
    {
        _buffer = buffer;
        _capacity = capacity;
    }

    public void AddTriangle(IndexTriangle triangle)
    {
        if (_buffer.Indices.Count + 3 > _capacity) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The index buffer is full.");
        _buffer.Indices.AddRange(new[] { triangle.Index0, triangle.Index1, triangle.Index2 });
    }
}

public partial class IndexStreamLine
{
    private readonly IndexBuffer _buffer;
    private readonly int _capacity;
    internal IndexStreamLine(IndexBuffer buffer, int capacity)
    {
        _buffer = buffer;
        _capacity = capacity;
    }

    public void AddLine(IndexLine line)
    {
        if (_buffer.Indices.Count + 2 > _capacity) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The index buffer is full.");
        _buffer.Indices.AddRange(new[] { line.Index0, line.Index1 });
    }
}

public partial class VertexFormat : IDisposable
{
    public VertexFormat(VertexFormatBits vertexFormatBits) => Bits = vertexFormatBits;
    public VertexFormatBits Bits { get; }
    public bool IsValid() => true;
    public void Dispose() { }
}

public partial class EffectInstance : IDisposable
{
    public EffectInstance(VertexFormatBits vertexFormatBits) => Bits = vertexFormatBits;
    public VertexFormatBits Bits { get; }
    public bool IsValid() => true;
    public void Dispose() { }
}

/// <summary>Where servers draw: the stand-in keeps the primitives flushed since the frame began.</summary>
public static partial class DrawContext
{
    private static readonly List<(PrimitiveType Type, int Vertices, int Primitives)> Flushed = new();

    public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount, VertexFormat vertexFormat,
        EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
    {
        // Only the primitive type and the counts are recorded, and nothing is drawn. The
        // vertexFormat and effectInstance arguments are ignored, whereas Revit renders the buffers
        // with that format and effect.
        if (vertexCount > vertexBuffer.Vertices.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("More vertices than the buffer holds.");
        int per = primitiveType == PrimitiveType.TriangleList ? 3 : primitiveType == PrimitiveType.LineList ? 2 : 1;
        if (start + primitiveCount * per > indexBuffer.Indices.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("More primitives than the index buffer holds.");
        if (indexBuffer.Indices.Skip(start).Take(primitiveCount * per).Any(i => i < 0 || i >= vertexCount))
            throw new Autodesk.Revit.Exceptions.ArgumentException("An index is outside the vertices.");
        lock (Flushed) Flushed.Add((primitiveType, vertexCount, primitiveCount));
    }

    /// <summary>
    /// This is always false here, so a server that draws transparent geometry only when this is
    /// true never draws it. Revit answers true during its transparent pass.
    /// </summary>
    public static bool IsTransparentPass() => false;
    /// <summary>
    /// This is always false here, so a server's early exit on an interrupted redraw never runs.
    /// </summary>
    public static bool IsInterrupted() => false;

    internal static IReadOnlyList<(PrimitiveType Type, int Vertices, int Primitives)> TakeFrame()
    {
        lock (Flushed)
        {
            var frame = Flushed.ToList();
            Flushed.Clear();
            return frame;
        }
    }
}
