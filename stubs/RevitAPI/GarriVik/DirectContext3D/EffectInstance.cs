// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): how flushed geometry is shaded.
namespace Autodesk.Revit.DB.DirectContext3D;

public partial class EffectInstance : IDisposable
{
    public EffectInstance(VertexFormatBits bits) { Bits = bits; }
    public VertexFormatBits Bits { get; }
    public bool IsDisposed { get; private set; }
    public void Dispose() => IsDisposed = true;
}
