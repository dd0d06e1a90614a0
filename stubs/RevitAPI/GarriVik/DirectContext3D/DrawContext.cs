// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): the camera and clipping of the drawing pass a server
// renders in. The host stand-in draws a view with DrawContext.Draw: each active server that can draw the view renders
// with the given camera.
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
    }

    public static bool IsAvailable() => s_pass != null;

    public static Camera GetCamera() => Current.Camera;
    public static IList<ClipPlane> GetClipPlanes() => Current.ClipPlanes.ToList();
    public static Rectangle GetClipRectangle() => Current.ClipRectangle;

    private static Pass Current => s_pass ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No drawing pass is active.");

    /// <summary>Draws the view through every active DirectContext3D server that can draw it; answers how many drew.</summary>
    public static int Draw(View view, Camera camera, Rectangle clipRectangle, IEnumerable<ClipPlane>? clipPlanes = null, DisplayStyle displayStyle = DisplayStyle.Shading)
    {
        if (ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService) is not MultiServerService service) return 0;
        int drew = 0;
        foreach (var id in service.GetActiveServerIds())
        {
            if (service.GetServer(id) is not IDirectContext3DServer server || !server.CanExecute(view)) continue;
            s_pass = new Pass { Camera = camera, ClipRectangle = clipRectangle, ClipPlanes = clipPlanes?.ToList() ?? new() };
            try
            {
                server.RenderScene(view, displayStyle);
                drew++;
            }
            finally
            {
                s_pass = null;
            }
        }
        return drew;
    }
}
