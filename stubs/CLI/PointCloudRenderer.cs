// Stand-in for the native point-cloud library (PointStreamCLI): draws the added clouds' points, keeping those inside
// the clipping region and clipping volume, coloured by the render mode.
using System.Numerics;

namespace CLI;

public class PointCloudRenderer : RendererBase
{
    private static int s_sharedResources;
    private readonly int _maxPointCount;
    private readonly List<PointCloud> _clouds = new();
    private readonly Dictionary<string, bool> _visible = new();
    private readonly Dictionary<string, uint> _uniform = new();
    private readonly Dictionary<string, bool> _selected = new();

    public PointCloudRenderer(int maxPointCount)
    {
        _maxPointCount = maxPointCount;
        Interlocked.Increment(ref s_sharedResources);
    }

    public static int SharedResourceCount => s_sharedResources;
    public static void destroySharedResources() => s_sharedResources = 0;
    public static void clearExpiredPointCloudRenderableSharedResources() { }

    public IReadOnlyList<PointCloud> PointClouds => _clouds;
    public ClippingRegion? ClippingRegion { get; private set; }
    public TriangleMesh? Mesh { get; private set; }
    public TimeSpan UpdateInterval { get; private set; }
    public float OctreeNodePriorityThreshold { get; private set; }
    public float MaxPointSize { get; private set; }
    public float RelativePointSize { get; private set; }
    public float TomographicContrast { get; private set; }
    public bool UseCloudColorsInTomographicRenderModes { get; set; }
    // Colours are kept as ARGB so that the class needs no WPF types until a colour is set.
    private uint _tomographicArgb = 0xFF666666;

    public System.Windows.Media.Color TomographicColor
    {
        get => System.Windows.Media.Color.FromArgb((byte)(_tomographicArgb >> 24), (byte)(_tomographicArgb >> 16), (byte)(_tomographicArgb >> 8), (byte)_tomographicArgb);
        set => _tomographicArgb = Pack(value);
    }
    public float IntensityBlendFactor { get; set; } = 1f;
    public bool MeshClippingActive { get; set; }
    public ColorMap DistanceColorMap { get; private set; }
    public bool UseSignedDistance { get; private set; }
    public (float Min, float Max) DistanceColorMapRange { get; private set; }
    public (float Min, float Max) PassFailDistanceRange { get; private set; }
    public (float Min, float Max) WarnDistanceRange { get; private set; }

    public void add(PointCloud pointCloud)
    {
        _clouds.Add(pointCloud);
        Dirty = true;
        if (Loading) RaiseRedraw();
    }

    public void removeAll() { _clouds.Clear(); Dirty = true; }
    public void removeByName(string name) { _clouds.RemoveAll(c => c.name() == name); Dirty = true; }

    public void setClippingRegion(ClippingRegion region) { ClippingRegion = region; Dirty = true; }
    public void resetClippingRegion() { ClippingRegion = null; Dirty = true; }
    public void setMeshForDistanceColorization(TriangleMesh mesh) { Mesh = mesh; Dirty = true; }
    public void resetMesh() { Mesh = null; Dirty = true; }

    public void setUpdateInterval(TimeSpan interval) => UpdateInterval = interval;
    public void setNodeUploadBudget(TimeSpan budget, int nodes) { }
    public void setOctreeNodePriorityThreshold(float threshold) => OctreeNodePriorityThreshold = threshold;
    public void setMaxPointSize(float size) => MaxPointSize = size;
    public void setRelativePointSize(float size) => RelativePointSize = size;
    public void setTomographicContrast(float contrast) => TomographicContrast = contrast;
    public void setPointCloudVisible(string name, bool visible) { _visible[name] = visible; Dirty = true; }
    public void setPointCloudUniformColor(string name, System.Windows.Media.Color color) { _uniform[name] = Pack(color); Dirty = true; }
    public void setPointCloudSelected(string name, bool selected) => _selected[name] = selected;
    public void setDistanceColorMap(ColorMap map) => DistanceColorMap = map;
    public void setUseSignedDistance(bool signed) => UseSignedDistance = signed;
    public void setDistanceColorMapRange(float min, float max) => DistanceColorMapRange = (min, max);
    public void setPassFailDistanceRange(float min, float max) => PassFailDistanceRange = (min, max);
    public void setWarnDistanceRange(float min, float max) => WarnDistanceRange = (min, max);
    public void setOrthographic(float width, float height, float near, float far) => SetOrthographicProjection(width, height, near, far);

    public override bool empty() => _clouds.Count == 0;

    public override BoundingBox boundingBox()
    {
        var corners = new List<CLI.Vector3>();
        foreach (var c in _clouds)
        {
            var b = c.boundingBox();
            corners.Add(c.referencePosition() + b.mMin);
            corners.Add(c.referencePosition() + b.mMax);
        }
        return corners.Count == 0 ? new BoundingBox(default, default) : BoundingBox.Of(corners);
    }

    /// <summary>The world position of each visible point that passes the clipping region and volume.</summary>
    protected override void BuildFrame()
    {
        foreach (var cloud in _clouds)
        {
            string name = cloud.name();
            if (!cloud.Visible || (_visible.TryGetValue(name, out bool v) && !v)) continue;
            var model = Matrix4x4.Transpose(cloud.Matrix) * ModelMatrix;
            for (int i = 0; i < cloud.RelativePoints.Count && Frame.Count < _maxPointCount; i++)
            {
                var rel = cloud.RelativePoints[i];
                var world = System.Numerics.Vector3.Transform(new System.Numerics.Vector3((float)rel.X, (float)rel.Y, (float)rel.Z), model);
                var wp = new CLI.Vector3(world.X, world.Y, world.Z);
                if (ClippingRegion != null && !ClippingRegion.contains(wp)) continue;
                if (!InClippingVolume(wp)) continue;
                Frame.Add((world, ColorOf(cloud, name, i)));
            }
        }
    }

    private uint ColorOf(PointCloud cloud, string name, int index)
    {
        switch (RenderMode)
        {
            case RenderMode.Cloud:
                return _uniform.TryGetValue(name, out var u) ? u : cloud.UniformArgb;
            case RenderMode.Xray:
            case RenderMode.TomographicColoring:
                return UseCloudColorsInTomographicRenderModes ? 0xFF000000u | (uint)cloud.Colors[index] : _tomographicArgb;
            default:
                return 0xFF000000u | (uint)cloud.Colors[index];
        }
    }

    /// <summary>The drawn point under the given point on screen (within half a pixel), nearest to the eye.</summary>
    public CLI.Vector3? pickPoint(CLI.Vector3 point) => Pick(point, 0.5f);

    /// <summary>The drawn point within the given number of pixels of the point on screen, nearest to the eye.</summary>
    public CLI.Vector3? pickClosestPointWithTolerance(CLI.Vector3 point, int tolerancePixels) => Pick(point, tolerancePixels);

    private CLI.Vector3? Pick(CLI.Vector3 point, float tolerance)
    {
        var vp = viewProjectionMatrix();
        var port = viewport();
        System.Numerics.Vector2? Screen(System.Numerics.Vector3 p)
        {
            var c = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(p, 1f), vp);
            if (c.W <= 0) return null;
            return new System.Numerics.Vector2(port.X + (c.X / c.W + 1f) * 0.5f * port.Width, port.Y + (1f - c.Y / c.W) * 0.5f * port.Height);
        }
        var target = Screen(new System.Numerics.Vector3((float)point.X, (float)point.Y, (float)point.Z));
        if (target == null) return null;
        (System.Numerics.Vector3 P, float Depth)? best = null;
        foreach (var (p, _) in Frame)
        {
            var s = Screen(p);
            if (s == null || System.Numerics.Vector2.Distance(s.Value, target.Value) > tolerance) continue;
            float depth = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(p, 1f), vp).W;
            if (best == null || depth < best.Value.Depth) best = (p, depth);
        }
        return best == null ? null : new CLI.Vector3(best.Value.P.X, best.Value.P.Y, best.Value.P.Z);
    }

    /// <summary>Fits a plane to the drawn points around the given point (least squares); null with fewer than 3.</summary>
    public Plane? pickPlane(CLI.Vector3 point, uint tolerance, float inlierThreshold)
    {
        float radius = Math.Max(inlierThreshold, 1e-3f) * Math.Max(1u, tolerance);
        var near = Frame.Select(f => new CLI.Vector3(f.Position.X, f.Position.Y, f.Position.Z))
                        .Where(p => (p - point).Length() <= radius).ToList();
        if (near.Count < 3) return null;
        var c = near.Aggregate(default(CLI.Vector3), (a, b) => a + b) * (1.0 / near.Count);
        double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
        foreach (var p in near)
        {
            var d = p - c;
            xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z; yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
        }
        // The normal is the direction of least spread: the largest eigenvector of (trace*I - C).
        double t = xx + yy + zz;
        var n = new CLI.Vector3(1, 1, 1);
        for (int k = 0; k < 64; k++)
        {
            n = new CLI.Vector3((t - xx) * n.X - xy * n.Y - xz * n.Z,
                                -xy * n.X + (t - yy) * n.Y - yz * n.Z,
                                -xz * n.X - yz * n.Y + (t - zz) * n.Z).Normalized();
        }
        return new Plane(c, n);
    }
}
