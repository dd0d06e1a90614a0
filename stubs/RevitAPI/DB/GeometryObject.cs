// Stand-in for Revit's API (Autodesk.Revit.DB): a piece of geometry.
namespace Autodesk.Revit.DB;

public abstract partial class GeometryObject : IDisposable
{
    public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
    public bool IsElementGeometry => true;
    public Visibility Visibility => Visibility.Visible;
    public bool IsValidObject => true;
    public void Dispose() { }
}
