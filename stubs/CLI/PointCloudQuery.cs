// Stand-in for the native point-cloud library (PointStreamCLI): reads the filtered points of a cloud in chunks,
// as Revit's CloudPoint records (float X, Y, Z in cloud coordinates; int colour 0xBBGGRR).
using System.Runtime.InteropServices;

namespace CLI;

public class PointCloudQuery
{
    private readonly List<(Vector3 Point, int Color)> _selected = new();
    private int _position;

    internal PointCloudQuery(PointCloud cloud, IPointFilter filter, float spacing)
    {
        var box = cloud.boundingBox();
        if (filter != null && filter.TestCell(box) == CellTestResult.Outside)
            return;
        var seen = new HashSet<(long, long, long)>();
        for (int i = 0; i < cloud.RelativePoints.Count; i++)
        {
            var p = cloud.RelativePoints[i];
            if (filter != null && !filter.TestPoint(p)) continue;
            if (spacing > 0 && !float.IsInfinity(spacing))
            {
                var cell = ((long)Math.Floor(p.X / spacing), (long)Math.Floor(p.Y / spacing), (long)Math.Floor(p.Z / spacing));
                if (!seen.Add(cell)) continue;
            }
            int rgb = cloud.Colors[i];
            int bgr = ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);
            _selected.Add((p + cloud.referencePosition(), bgr));
        }
    }

    public int Count => _selected.Count;

    /// <summary>Writes up to bufferSize points after the ones already read; 0 when all were read.</summary>
    public int readPoints(IntPtr buffer, int bufferSize)
    {
        int n = Math.Min(bufferSize, _selected.Count - _position);
        for (int i = 0; i < n; i++)
        {
            var (p, color) = _selected[_position + i];
            IntPtr at = buffer + i * 16;
            Marshal.WriteInt32(at, BitConverter.SingleToInt32Bits((float)p.X));
            Marshal.WriteInt32(at + 4, BitConverter.SingleToInt32Bits((float)p.Y));
            Marshal.WriteInt32(at + 8, BitConverter.SingleToInt32Bits((float)p.Z));
            Marshal.WriteInt32(at + 12, color);
        }
        _position += n;
        return n;
    }
}
