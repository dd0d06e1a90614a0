// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): a server that draws into views.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.DirectContext3D;

public interface IDirectContext3DServer : Autodesk.Revit.DB.ExternalService.IExternalServer
{
    string GetApplicationId();
    string GetSourceId();
    bool UsesHandles();
    bool CanExecute(View view);
    bool UseInTransparentPass(View view);
    Outline GetBoundingBox(View view);
    void RenderScene(View view, DisplayStyle displayStyle);
}
