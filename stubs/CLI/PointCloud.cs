// Stand-in for the native point-cloud library (PointStreamCLI): one point cloud read from its Location's text file.
// Points are kept relative to referencePosition() (the lower corner), scaled by the given factor.
using System.Numerics;

namespace CLI;

public class PointCloud : IDisposable
{
    private readonly string _name;
    internal readonly List<Vector3> RelativePoints;
    internal readonly List<int> Colors;
    private readonly Vector3 _reference;
    private readonly BoundingBox _relativeBox;

    public PointCloud(RenderCache cache, Location location, string name, double scale)
    {
        if (cache == null) throw new ArgumentNullException(nameof(cache));
        if (location == null) throw new ArgumentNullException(nameof(location));
        var data = cache.Load(location.Path);
        var scaled = data.Points.Select(p => p * scale).ToList();
        var box = BoundingBox.Of(scaled);
        _reference = box.mMin;
        RelativePoints = scaled.Select(p => p - _reference).ToList();
        Colors = data.Colors.ToList();
        _relativeBox = new BoundingBox(box.mMin - _reference, box.mMax - _reference);
        _name = name;
        Matrix = Matrix4x4.Identity;
    }

    public string name() => _name;
    public bool Visible { get; set; } = true;
    // Kept as ARGB so that the class itself needs no WPF types until the colour is read or set.
    private uint _uniformArgb = 0xFFFFFFFF;

    public System.Windows.Media.Color UniformColor
    {
        get => System.Windows.Media.Color.FromArgb((byte)(_uniformArgb >> 24), (byte)(_uniformArgb >> 16), (byte)(_uniformArgb >> 8), (byte)_uniformArgb);
        set => _uniformArgb = (uint)(value.A << 24 | value.R << 16 | value.G << 8 | value.B);
    }

    internal uint UniformArgb => _uniformArgb;
    public bool IsDisposed { get; private set; }
    public int PointCount => RelativePoints.Count;

    /// <summary>The box of the points, relative to referencePosition().</summary>
    public BoundingBox boundingBox() => _relativeBox;

    public Vector3 referencePosition() => _reference;

    /// <summary>The model matrix (column vectors, as the renderer takes it) placing the relative points.</summary>
    public Matrix4x4 Matrix { get; private set; }

    public void setMatrix(Matrix4x4 matrix) => Matrix = matrix;

    /// <summary>A query over the points the filter keeps; spacing greater than zero keeps one point per cell of that size.</summary>
    public PointCloudQuery createPointCloudQuery(IPointFilter filter, int maxLevel, float spacing)
    {
        if (IsDisposed) throw new ObjectDisposedException(_name);
        return new PointCloudQuery(this, filter, spacing);
    }

    public void Dispose() => IsDisposed = true;
}
