// Stand-in for Revit's API (Autodesk.Revit.DB): a datum (level, grid): its extents and bubbles per view.
namespace Autodesk.Revit.DB;

public partial class DatumPlane : Element
{
    protected DatumPlane() { }

    public bool CanBeVisibleInView(View view)
        => view.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan
            or ViewType.Section or ViewType.Elevation or ViewType.Detail or ViewType.ThreeD
           && (this is not Level || view.ViewType is not (ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan));

    public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view)
        => Get<bool>($"ve:{view.Id.Value}:{(int)datumEnd}") ? DatumExtentType.ViewSpecific : DatumExtentType.Model;

    public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentMode)
        => Set($"ve:{view.Id.Value}:{(int)datumEnd}", extentMode == DatumExtentType.ViewSpecific);

    public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view)
        => Get<bool?>($"bubble:{view.Id.Value}:{(int)datumEnd}") ?? datumEnd == DatumEnds.End1;

    public void ShowBubbleInView(DatumEnds datumEnd, View view) => Set($"bubble:{view.Id.Value}:{(int)datumEnd}", true);
    public void HideBubbleInView(DatumEnds datumEnd, View view) => Set($"bubble:{view.Id.Value}:{(int)datumEnd}", false);

    /// <summary>The datum's line as the view shows it (the model line, at the view's cut height for plans).</summary>
    public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
    {
        if (!CanBeVisibleInView(view)) throw new Autodesk.Revit.Exceptions.ArgumentException("The datum is not visible in the view.");
        // The extentMode argument is ignored, so both modes return the same model curve. Revit
        // returns the view-specific extent when asked for it.
        Curve? curve = ModelCurveOf(view);
        return curve is null ? new List<Curve>() : new List<Curve> { curve };
    }

    internal virtual Curve? ModelCurveOf(View view) => null;
}
