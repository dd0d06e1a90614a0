// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): the drawing pass a server renders in. The host
// stand-in draws a view with DrawContext.Draw: each active server that can draw the view renders once in the opaque
// and once in the transparent pass; the points it flushes are collected.
using System.Runtime.InteropServices;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D;

public static partial class DrawContext
{
    [ThreadStatic] private static Pass? s_pass;

    private sealed class Pass
    {
        public Camera Camera = new();
        public List<ClipPlane> ClipPlanes = new();
        public Rectangle ClipRectangle = new(0, 0, 640, 480);
        public bool Transparent;
        public List<(XYZ Position, uint Color)> Points = new();
    }

    public static bool IsAvailable() => s_pass != null;
    public static bool IsInterrupted() => false;
    public static bool IsTransparentPass() => s_pass?.Transparent ?? false;

    public static Camera GetCamera() => Current.Camera;
    public static IList<ClipPlane> GetClipPlanes() => Current.ClipPlanes.ToList();
    public static Rectangle GetClipRectangle() => Current.ClipRectangle;

    private static Pass Current => s_pass ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No drawing pass is active.");

    /// <summary>Takes vertices [start, start+count) of a PositionColored buffer as drawn points.</summary>
    public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
        VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
    {
        var pass = Current;
        if (vertexBuffer == null || !vertexBuffer.IsValidObject) throw new Autodesk.Revit.Exceptions.ArgumentException("Invalid vertex buffer.");
        if (primitiveType != PrimitiveType.PointList) return;
        for (int i = start; i < start + primitiveCount && i < vertexCount; i++)
        {
            IntPtr at = vertexBuffer.Memory + i * 16;
            float x = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at));
            float y = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at + 4));
            float z = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(at + 8));
            uint color = unchecked((uint)Marshal.ReadInt32(at + 12));
            pass.Points.Add((new XYZ(x, y, z), color));
        }
    }

    /// <summary>Draws the view through every active DirectContext3D server; returns the points they flushed.</summary>
    public static IList<(XYZ Position, uint Color)> Draw(View view, Camera camera, Rectangle clipRectangle, IEnumerable<ClipPlane>? clipPlanes = null, DisplayStyle displayStyle = DisplayStyle.Shading)
    {
        var service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
        var drawn = new List<(XYZ, uint)>();
        foreach (var id in service.GetActiveServerIds())
        {
            if (service.GetServer(id) is not IDirectContext3DServer server || !server.CanExecute(view)) continue;
            foreach (bool transparent in new[] { false, true })
            {
                if (transparent && !server.UseInTransparentPass(view)) continue;
                s_pass = new Pass { Camera = camera, ClipRectangle = clipRectangle, ClipPlanes = clipPlanes?.ToList() ?? new(), Transparent = transparent };
                try
                {
                    server.RenderScene(view, displayStyle);
                    drawn.AddRange(s_pass.Points);
                }
                finally
                {
                    s_pass = null;
                }
            }
        }
        return drawn;
    }
}
