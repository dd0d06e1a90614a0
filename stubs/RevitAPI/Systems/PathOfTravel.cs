// Stand-in for Revit's API (Autodesk.Revit.DB.Analysis.PathOfTravel): a path of travel laid in a plan
// view between two points. The plainest route: the straight line between them at the view's level.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Analysis;

public partial class PathOfTravel
{
    public static PathOfTravel? Create(View derivedViewPlan, XYZ pathStart, XYZ pathEnd, out PathOfTravelCalculationStatus resultStatus)
    {
        ArgumentNullException.ThrowIfNull(derivedViewPlan);
        ArgumentNullException.ThrowIfNull(pathStart);
        ArgumentNullException.ThrowIfNull(pathEnd);
        if (derivedViewPlan is not ViewPlan)
            throw new Autodesk.Revit.Exceptions.ArgumentException("A path of travel is laid in a plan view.");
        if (pathStart.DistanceTo(pathEnd) < 1e-6)
        {
            resultStatus = PathOfTravelCalculationStatus.StartAndEndTooClose;
            return null;
        }
        var path = derivedViewPlan.Document.AddElement(new PathOfTravel(), BuiltInCategory.OST_PathOfTravelLines);
        path.Data["Name"] = "Path of Travel";
        path.Data["OwnerViewId"] = derivedViewPlan.Id;
        path.Data[LocationCurve.CurveKey] = Line.CreateBound(pathStart, new XYZ(pathEnd.X, pathEnd.Y, pathStart.Z));
        resultStatus = PathOfTravelCalculationStatus.Success;
        return path;
    }

    /// <summary>The curves of the path, start to end.</summary>
    public IList<Curve> GetCurves() => Get<Curve>(LocationCurve.CurveKey) is { } curve ? new List<Curve> { curve.Clone() } : new List<Curve>();
}
