// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): the mapped memory of a vertex buffer, for servers
// whose native renderer writes vertices (x, y, z floats and a colour, 16 bytes each) straight into it.
using System.Runtime.InteropServices;

namespace Autodesk.Revit.DB.DirectContext3D;

public partial class VertexBuffer
{
    private IntPtr _raw;

    public IntPtr GetMappedHandle()
    {
        if (!_mapped) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
        if (_raw == IntPtr.Zero) _raw = Marshal.AllocHGlobal(Math.Max(1, _sizeInFloats) * sizeof(float));
        return _raw;
    }

    /// <summary>The vertices written through the mapped handle, read back as points.</summary>
    internal IEnumerable<(XYZ Position, uint Color)> RawVertices(int count)
    {
        for (int i = 0; i < count && _raw != IntPtr.Zero && (i + 1) * 4 <= _sizeInFloats; i++)
        {
            IntPtr at = _raw + i * 16;
            yield return (new XYZ(BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at)), BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at + 4)),
                BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at + 8))), unchecked((uint)Marshal.ReadInt32(at + 12)));
        }
    }
}
