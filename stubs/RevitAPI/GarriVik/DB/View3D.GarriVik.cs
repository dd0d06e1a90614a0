// Stand-in for Revit's API (Autodesk.Revit.DB): camera target reset and view templates of a 3D view.
namespace Autodesk.Revit.DB;

public partial class View3D
{
    /// <summary>A perspective view's target can be reset to the centre of the model.</summary>
    public bool CanResetCameraTarget() => IsPerspective;

    public void ResetCameraTarget()
    {
        if (!CanResetCameraTarget()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The camera target cannot be reset.");
        Set("CameraTargetReset", true);
    }
}
