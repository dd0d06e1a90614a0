// Stand-in for Revit's API (Autodesk.Revit.DB): a dependent view's primary view; whether a crop region is split.
namespace Autodesk.Revit.DB;

public partial class View
{
    /// <summary>The view this one depends on; InvalidElementId for a view that is not a dependent.</summary>
    public ElementId GetPrimaryViewId() => Get<ElementId>("PrimaryViewId") ?? ElementId.InvalidElementId;

    /// <summary>The views that depend on this one (whose primary view it is).</summary>
    public ICollection<ElementId> GetDependentViewIds() =>
        Document.AllElements.OfType<View>().Where(view => view.GetPrimaryViewId() == Id).Select(view => view.Id).ToList();
}

public partial class ViewCropRegionShapeManager
{
    /// <summary>Whether the view's crop region is split into pieces.</summary>
    public bool Split => _view.Get<bool>("CropSplit");
}
