// Stand-in for the native point-cloud library (PointStreamCLI): the camera, viewport and settings every renderer keeps.
using System.Numerics;
using System.Runtime.InteropServices;

namespace CLI;

public abstract class RendererBase : IRenderer
{
    protected readonly List<(System.Numerics.Vector3 Position, uint Color)> Frame = new();
    private int _chunkPosition;
    protected bool Dirty = true;

    public RenderMode RenderMode { get; private set; } = RenderMode.Rgb;
    public float Brightness { get; private set; }
    public float Contrast { get; private set; } = 1f;
    public float Opacity { get; private set; } = 1f;
    public Matrix4x4 ModelMatrix { get; private set; } = Matrix4x4.Identity;
    public List<HalfSpace> ClippingVolume { get; private set; } = new();
    public bool Loading { get; private set; }
    public bool IsDisposed { get; private set; }

    private System.Numerics.Vector3 _eye, _dir = new(0, 0, -1), _up = new(0, 1, 0);
    private Matrix4x4 _projection = Matrix4x4.Identity;
    private Viewport _viewport = new(0, 0, 1, 1);

    public event Action? OnRedrawEvent;
    protected void RaiseRedraw() => OnRedrawEvent?.Invoke();

    public abstract BoundingBox boundingBox();
    public abstract bool empty();

    /// <summary>Fills Frame with the points to draw.</summary>
    protected abstract void BuildFrame();

    public void render()
    {
        Frame.Clear();
        BuildFrame();
        Dirty = false;
        _chunkPosition = 0;
    }

    public bool needsRedraw() => Dirty;
    public void loadSync() => Dirty = true;

    /// <summary>Writes up to capacity coloured vertices (float X, Y, Z, uint colour) of the last render.</summary>
    public int getNextPointChunk(IntPtr buffer, int capacity)
    {
        int n = Math.Min(capacity, Frame.Count - _chunkPosition);
        for (int i = 0; i < n; i++)
        {
            var (p, color) = Frame[_chunkPosition + i];
            IntPtr at = buffer + i * 16;
            Marshal.WriteInt32(at, BitConverter.SingleToInt32Bits(p.X));
            Marshal.WriteInt32(at + 4, BitConverter.SingleToInt32Bits(p.Y));
            Marshal.WriteInt32(at + 8, BitConverter.SingleToInt32Bits(p.Z));
            Marshal.WriteInt32(at + 12, unchecked((int)color));
        }
        _chunkPosition += n;
        return n;
    }

    public void resetPointChunkPosition() => _chunkPosition = 0;

    public void setBrightness(float brightness) { Brightness = brightness; Dirty = true; }
    public void setContrast(float contrast) { Contrast = contrast; Dirty = true; }
    public void setOpacity(float opacity) { Opacity = opacity; Dirty = true; }
    public void setRenderMode(RenderMode mode) { RenderMode = mode; Dirty = true; }
    public void setModelMatrix(Matrix4x4 matrix) { ModelMatrix = matrix; Dirty = true; }
    public void setClippingVolume(List<HalfSpace> halfSpaces) { ClippingVolume = halfSpaces?.ToList() ?? new(); Dirty = true; }

    public void setCameraPose(CLI.Vector3 eye, CLI.Vector3 direction, CLI.Vector3 up)
    {
        _eye = new((float)eye.X, (float)eye.Y, (float)eye.Z);
        _dir = new((float)direction.X, (float)direction.Y, (float)direction.Z);
        _up = new((float)up.X, (float)up.Y, (float)up.Z);
        Dirty = true;
    }

    public void setViewport(int x, int y, int width, int height) { _viewport = new Viewport(x, y, width, height); Dirty = true; }

    public void setPerspective(float verticalFovDegrees, float near, float far, float xShift, float yShift)
    {
        float aspect = _viewport.Height > 0 ? (float)_viewport.Width / _viewport.Height : 1f;
        var p = Matrix4x4.CreatePerspectiveFieldOfView(Math.Clamp(verticalFovDegrees, 1f, 179f) * MathF.PI / 180f, aspect, Math.Max(near, 1e-4f), Math.Max(far, near + 1e-3f));
        p.M31 += xShift;
        p.M32 += yShift;
        _projection = p;
        Dirty = true;
    }

    protected void SetOrthographicProjection(float width, float height, float near, float far)
    {
        _projection = Matrix4x4.CreateOrthographic(width, height, near, far);
        Dirty = true;
    }

    /// <summary>View times projection, for row vectors (v * M), as System.Numerics uses them.</summary>
    public Matrix4x4 viewProjectionMatrix() => Matrix4x4.CreateLookAt(_eye, _eye + _dir, _up) * _projection;

    public Viewport viewport() => _viewport;

    public void startAsyncLoading()
    {
        Loading = true;
        Dirty = true;
        if (!empty()) RaiseRedraw();
    }

    public void stopAsyncLoading() => Loading = false;

    public virtual void Dispose() { Frame.Clear(); IsDisposed = true; }

    protected bool InClippingVolume(CLI.Vector3 p) => ClippingVolume.All(h => h.contains(p));

    protected static uint Pack(System.Windows.Media.Color c) => (uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B);
}
