using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The single read of a structural element's centerline into a
/// <see cref="RevitAddin.Core.CurveReadResult"/>: the straight line, the arc
/// and the ellipse, and a named refusal for every other centerline.
/// </summary>
public static class RevitLocationCurveReader
{
    /// <summary>
    /// The element's centerline as the wire's tagged closed set: a line, arc,
    /// or ellipse, level-relative; any other centerline, named rather than
    /// defaulted.
    /// </summary>
    public static CurveReadResult Read(Curve curve, double levelElevationMeters)
        => curve switch
        {
            Line line => CurveReadResult.Straight(ReverseTranslator.LevelRelativeLineValue(
                Meters(line.GetEndPoint(0).X),
                Meters(line.GetEndPoint(0).Y),
                Meters(line.GetEndPoint(0).Z),
                Meters(line.GetEndPoint(1).X),
                Meters(line.GetEndPoint(1).Y),
                Meters(line.GetEndPoint(1).Z),
                levelElevationMeters)),
            Arc arc => ReadArc(arc, levelElevationMeters),
            Ellipse ellipse => ReadEllipse(ellipse, levelElevationMeters),
            not null => CurveReadResult.Refused(CurveReadOutcome.Unsupported, curve.GetType().Name),
            _ => CurveReadResult.Refused(CurveReadOutcome.Missing, "none")
        };

    /// <summary>
    /// The circular centerline's axis in the wire's convention, <c>null</c>
    /// for an unbound arc or one the axis cannot represent.
    /// </summary>
    internal static ReverseArcAxis? ReadArcAxis(Arc arc, double levelElevationMeters)
    {
        // An unbound arc is a full circle, which the axis does not take.
        if (!arc.IsBound)
        {
            return null;
        }

        // Null here means the frame cannot be expressed as the wire's axis.
        return ReverseArcAxis.FromRevitFrame(
            RevitCreatorSupport.ToPointXYZ(arc.Center),
            arc.Radius,
            RevitCreatorSupport.ToPointXYZ(arc.XDirection),
            RevitCreatorSupport.ToPointXYZ(arc.YDirection),
            arc.GetEndParameter(0),
            arc.GetEndParameter(1),
            arc.Length,
            levelElevationMeters);
    }

    private static CurveReadResult ReadArc(Arc arc, double levelElevationMeters)
    {
        // Unbounded is reported before trying the axis, so the two refusals stay distinct.
        if (!arc.IsBound)
        {
            return CurveReadResult.Refused(CurveReadOutcome.Unbounded, nameof(Arc));
        }

        // The arc is known bound here, so a null axis can only mean Unrepresentable.
        if (ReadArcAxis(arc, levelElevationMeters) is not { } axis)
        {
            return CurveReadResult.Refused(CurveReadOutcome.Unrepresentable, nameof(Arc));
        }

        return CurveReadResult.Curved(axis.ToCurveFieldValue());
    }

    private static CurveReadResult ReadEllipse(Ellipse ellipse, double levelElevationMeters)
    {
        if (!ellipse.IsBound)
        {
            return CurveReadResult.Refused(CurveReadOutcome.Unbounded, nameof(Ellipse));
        }

        // Same order as the arc: Unbounded first, then a null axis as Unrepresentable.
        if (EllipseAxis.FromRevitFrame(
                RevitCreatorSupport.ToPointXYZ(ellipse.Center),
                ellipse.RadiusX,
                ellipse.RadiusY,
                RevitCreatorSupport.ToPointXYZ(ellipse.XDirection),
                RevitCreatorSupport.ToPointXYZ(ellipse.YDirection),
                ellipse.GetEndParameter(0),
                ellipse.GetEndParameter(1),
                levelElevationMeters) is not { } axis)
        {
            return CurveReadResult.Refused(CurveReadOutcome.Unrepresentable, nameof(Ellipse));
        }

        return CurveReadResult.Elliptical(axis.ToCurveFieldValue());
    }

    /// <summary>
    /// Revit's internal lengths are feet, so each line end passes through here; 10 ft becomes 3.048
    /// m.
    /// </summary>
    private static double Meters(double feet) => RevitLengthUnits.ToMeters(feet);
}
