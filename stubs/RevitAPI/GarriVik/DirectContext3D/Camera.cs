// Stand-in for Revit's API (Autodesk.Revit.DB.DirectContext3D): the camera of the view being drawn.
namespace Autodesk.Revit.DB.DirectContext3D;

public partial class Camera
{
    /// <summary>
    /// These fixed defaults hold in this stub; in Revit the camera describes the view being drawn.
    /// </summary>
    public ProjectionMethod ProjectionMethod { get; set; } = ProjectionMethod.Perspective;
    public XYZ EyePosition { get; set; } = XYZ.Zero;
    public XYZ ViewDirection { get; set; } = new XYZ(0, 0, -1);
    public XYZ UpDirection { get; set; } = XYZ.BasisY;
    public double HorizontalExtent { get; set; } = 2;
    public double VerticalExtent { get; set; } = 2;
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
    public double NearDistance { get; set; } = 0.1;
    public double FarDistance { get; set; } = 1000;
    public double TargetDistance { get; set; } = 1;
}
