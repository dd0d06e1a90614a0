// Stand-in for Revit's API (Autodesk.Revit.DB): options of Element.get_Geometry.
namespace Autodesk.Revit.DB;

public partial class Options
{
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    public View? View { get; set; }
}
