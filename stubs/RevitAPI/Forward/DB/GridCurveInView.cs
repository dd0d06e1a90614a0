// Stand-in for Revit's API (Autodesk.Revit.DB): Grid.SetCurveInView, the grid's line reshaped in a view.
namespace Autodesk.Revit.DB;

public partial class Grid
{
    /// <summary>
    /// With the model extent the grid's own line becomes the given one (at the grid's elevation), so
    /// every view showing the model extent shows it; with the view-specific extent only this view's
    /// line is kept and both ends turn view-specific there.
    /// </summary>
    public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(curve);
        if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
        if (!CanBeVisibleInView(view)) throw new Autodesk.Revit.Exceptions.ArgumentException("The grid is not visible in the view.");
        if (extentMode == DatumExtentType.Model)
        {
            double z = Curve.GetEndPoint(0).Z;
            Curve placed = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - curve.GetEndPoint(0).Z)));
            Set(LocationCurve.CurveKey, placed);
            return;
        }
        Set($"viewcurve:{view.Id.Value}", curve.Clone());
        SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.ViewSpecific);
        SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.ViewSpecific);
    }
}
