/*
 * Reads where an element now sits in plan, in meters, choosing the anchor by the kind of the prior
 * command. Floors, ceilings, roofs and window wells anchor on their sketch boundary, and grids on
 * their two end points; both go through PlanTranslation.BoundaryAnchor. Railings use their path's
 * start, and elements with a point location use that point. Room separators, walls, beams, members
 * and curtain walls use their curve's start. Anything else returns null.
 */
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitPlanTranslationReader
{
    public static PointXY? Read(Document document, long elementId, IElementCommand? prior)
    {
        // A null document or an unknown id both yield null.
        var element = document?.GetElement(new ElementId(elementId));
        if (element == null)
        {
            return null;
        }

        if (prior is CreateFloorCommand or CreateCeilingCommand or CreateRoofCommand or CreateWindowWellCommand)
        {
            // Boundary points arrive keyed "x" and "y" and are cast to double.
            var boundary = RevitReverseAddReader.ReadSketchBoundary(document, element);
            return boundary == null
                ? null
                : PlanTranslation.BoundaryAnchor(boundary.Select(point => new PointXY(
                    (double)point["x"],
                    (double)point["y"])).ToArray(), prior);
        }
        if (prior is CreateGridCommand && element is Grid grid)
        {
            var curve = grid.Curve;
            // Only a bound curve has end points to anchor on.
            return !curve.IsBound
                ? null
                : PlanTranslation.BoundaryAnchor(new[] { Meters(curve.GetEndPoint(0)), Meters(curve.GetEndPoint(1)) }, prior);
        }
        if (prior is CreateRailingCommand && element is Autodesk.Revit.DB.Architecture.Railing railing &&
            railing.GetPath().FirstOrDefault() is { } path)
        {
            return Meters(path.GetEndPoint(0));
        }
        // This point check runs for every prior kind not handled above.
        if (element.Location is LocationPoint point)
        {
            return Meters(point.Point);
        }

        var curveElement = element as CurveElement;
        // Room separators take the curve element's own geometry, and the listed wall-like kinds
        // take their location curve.
        var anchorCurve = curveElement != null && prior is CreateRoomSeparatorCommand
            ? curveElement.GeometryCurve
            : prior is CreateWallCommand or CreateBeamCommand or CreateMemberCommand or CreateCurtainWallCommand
                ? (element.Location as LocationCurve)?.Curve
                : null;
        return anchorCurve == null || !anchorCurve.IsBound ? null : Meters(anchorCurve.GetEndPoint(0));
    }

    /// <summary>
    /// Only X and Y are converted; Z is dropped.
    /// </summary>
    private static PointXY Meters(XYZ point) =>
        new(RevitCreatorSupport.Meters(point.X), RevitCreatorSupport.Meters(point.Y));
}
