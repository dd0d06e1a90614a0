// Stand-in for Revit's API (Autodesk.Revit.DB): whether a view hides point clouds (a view graphics setting kept in
// the view's state).
namespace Autodesk.Revit.DB;

public partial class View
{
    public bool ArePointCloudsHidden
    {
        get => Get<bool>("ArePointCloudsHidden");
        set => Set("ArePointCloudsHidden", value);
    }
}
