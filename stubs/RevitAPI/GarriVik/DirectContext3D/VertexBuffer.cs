// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): a block of vertex memory, sized in floats.
// A PositionColored vertex is 4 values: x, y, z (float) and a colour (uint).
using System.Runtime.InteropServices;

namespace Autodesk.Revit.DB.DirectContext3D;

public partial class VertexBuffer : IDisposable
{
    private IntPtr _memory;

    public VertexBuffer(int sizeInFloats)
    {
        SizeInFloats = sizeInFloats;
        _memory = Marshal.AllocHGlobal(Math.Max(1, sizeInFloats) * sizeof(float));
    }

    public int SizeInFloats { get; }
    public bool IsMapped { get; private set; }
    public bool IsValidObject => _memory != IntPtr.Zero;

    public void Map(int sizeInFloats)
    {
        if (sizeInFloats > SizeInFloats) throw new Autodesk.Revit.Exceptions.ArgumentException("Mapping beyond the buffer.");
        IsMapped = true;
    }

    public void Unmap() => IsMapped = false;

    /// <summary>The mapped memory, to be written while mapped.</summary>
    public IntPtr GetMappedHandle()
    {
        if (!IsMapped) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
        return _memory;
    }

    internal IntPtr Memory => _memory;

    public void Dispose()
    {
        if (_memory == IntPtr.Zero) return;
        Marshal.FreeHGlobal(_memory);
        _memory = IntPtr.Zero;
    }
}
