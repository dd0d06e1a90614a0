// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): a server that draws its own graphics into views.
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D;

public interface IDirectContext3DServer : IExternalServer
{
    bool CanExecute(View dBView);
    string GetApplicationId();
    string GetSourceId();
    bool UsesHandles();
    Outline GetBoundingBox(View dBView);
    bool UseInTransparentPass(View dBView);
    void RenderScene(View dBView, DisplayStyle displayStyle);
}
