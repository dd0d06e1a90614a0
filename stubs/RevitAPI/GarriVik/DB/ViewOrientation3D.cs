// Stand-in for Revit's API (Autodesk.Revit.DB): where a 3D view's camera stands and looks.
namespace Autodesk.Revit.DB;

public partial class ViewOrientation3D
{
    public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
    {
        EyePosition = eyePosition;
        UpDirection = upDirection;
        ForwardDirection = forwardDirection;
    }

    public XYZ EyePosition { get; }
    public XYZ UpDirection { get; }
    public XYZ ForwardDirection { get; }
}
