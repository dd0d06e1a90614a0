// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): the layout of a vertex buffer.
namespace Autodesk.Revit.DB.DirectContext3D;

public partial class VertexFormat : IDisposable
{
    public VertexFormat(VertexFormatBits bits) { Bits = bits; }
    public VertexFormatBits Bits { get; }
    public void Dispose() { }
}
