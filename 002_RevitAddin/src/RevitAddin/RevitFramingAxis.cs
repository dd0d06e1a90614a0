using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using StructRev = Autodesk.Revit.DB.Structure.StructuralFramingUtils;

namespace RevitAddin;

// A Revit framing member draws its material off its location line, by its z
// justification and offsets. This file holds the whole of one thing: where Revit's
// line is, and where the material sits against it.
//
// Reads the member's z justification, its start and end justifications, its offsets
// and its section depth, and hands them to FramingSectionAxis, which works out the
// centroid offset from them.
internal static class RevitFramingAxis
{
    // A symbol already in scope is used rather than read back off the instance.
    public static FramingCentroidOffset OffsetOf(FamilyInstance framing, LiveSymbol? symbol = null)
    {
        ArgumentNullException.ThrowIfNull(framing);

        // With no type, the depth passes on as null.
        symbol ??= framing.Symbol is { } type ? RevitFamilyParams.ToLiveSymbol(type) : null;

        // Offsets go in as metres, but the value read by DoubleOf goes in unconverted, in Revit's
        // internal units.
        return FramingSectionAxis.CentroidOffset(new FramingZPlacement(
            JustificationOf(framing,
                BuiltInParameter.Z_JUSTIFICATION),
            HasIndependentEnds(framing),
            JustificationOf(framing,
                BuiltInParameter.START_Z_JUSTIFICATION),
            JustificationOf(framing,
                BuiltInParameter.END_Z_JUSTIFICATION),
            MetersOf(framing,
                BuiltInParameter.Z_OFFSET_VALUE),
            MetersOf(framing,
                BuiltInParameter.START_Z_OFFSET_VALUE),
            MetersOf(framing,
                BuiltInParameter.END_Z_OFFSET_VALUE),
            symbol is { } s ? FramingSectionAxis.DepthOf(s) : null,
            DoubleOf(framing, (BuiltInParameter)(-1001586)),
            // Whether the location line draws its z from the level -- see
            // FramingSectionAxis.
            RevitLocationLine.Read(framing) is { } line
                && FramingSectionAxis.IsLevel(line)));
    }

    // The material's centre as an absolute axis, from the location line. An unreadable
    // line reads nothing.
    public static ElementAxis? CentroidAxis(FamilyInstance framing, FramingCentroidOffset offset)
    {
        if (RevitLocationLine.Read(framing) is not { } line)
        {
            return null;
        }
        return FramingSectionAxis.ToCentroid(line, offset);
    }

    // Where Revit's line has to sit for the material to read at centroidFeet, or null
    // where FramingSectionAxis finds no such line.
    public static ElementAxis? CurveFor(FamilyInstance framing, ElementAxis centroidFeet) =>
        FramingSectionAxis.ToCurve(centroidFeet, OffsetOf(framing));

    // The curve moved up by the member's centroid offset above it, with the offset it
    // was taken from. A curve with no offset, or an unknown one, is returned unchanged.
    public static Curve DesignCurveOf(FamilyInstance framing, Curve curve, out FramingCentroidOffset offset)
    {
        ArgumentNullException.ThrowIfNull(curve);

        offset = OffsetOf(framing);
        var metres = offset.CentroidAboveCurveMeters;
        // A zero or unknown offset skips the transform, so the caller gets the same curve object
        // back.
        if (metres is not { } member || member == 0)
        {
            return curve;
        }

        // The offset is in metres and the translation in feet, so 0.15 m moves the curve by about
        // 0.492 ft.
        return curve.CreateTransformed(
            Transform.CreateTranslation(new XYZ(0, 0, RevitLengthUnits.ToFeet(member))));
    }

    // Reports an unsupported offset as a finding, and otherwise reports the location
    // line justification clean.
    public static void Report(
        FramingCentroidOffset offset,
        string element,
        IInapplicableIntentSink? findings)
    {
        ArgumentNullException.ThrowIfNull(offset);

        if (offset.Unsupported is { } outcome)
        {
            findings?.Report(FramingSectionAxis.UnsupportedFinding(element, outcome));
            return;
        }

        findings?.ReportClean(element, "location_line_justification");
    }

    // Holds the ends against Revit's automatic joins, by comparing each end to its own
    // declared point rather than by position. Leaving them joined lets Revit walk an end
    // off its declared point.
    //
    // Takes the line the placement was authored along rather than reading it back off
    // the framing, because the authored line is the one place the declared point is
    // still known.
    public static void HoldEnds(FamilyInstance framing, FramingEnds ends, ElementAxis authoredAxis)
    {
        ArgumentNullException.ThrowIfNull(framing);

        // Only a member placed along a curve has ends to hold; any other member is left as it is.
        if (ends == FramingEnds.Neither
            || ((Element)framing).Location is not LocationCurve { Curve: { } structural })
        {
            return;
        }

        const int Start = 0;

        var startPlan = structural.GetEndPoint(Start);

        // The built curve's start may match either end of the authored axis, so the nearer
        // authored end in plan is taken as its match. A tie counts as the start.
        bool startIsStart =
            PlanDistanceSquared(startPlan, authoredAxis.StartFeet)
            <= PlanDistanceSquared(startPlan, authoredAxis.EndFeet);

        for (int index = 0; index < 2; index += 1)
        {
            // Index 0 is Start when startIsStart and End otherwise; index 1 is the other one.
            var end = index == 0 == startIsStart ? FramingEnds.Start : FramingEnds.End;
            // An end that already refuses joins is skipped, so a second call changes nothing.
            if (ends.HasFlag(end) && StructRev.IsJoinAllowedAtEnd(framing, index))
            {
                StructRev.DisallowJoinAtEnd(framing, index);
            }
        }
    }

    private static double PlanDistanceSquared(XYZ point, PointXYZ endFeet)
    {
        return Math.Pow(point.X - endFeet.X, 2) + Math.Pow(point.Y - endFeet.Y, 2);
    }

    // Sets the member's z justification and moves its line so its material reads where
    // the request asked.
    //
    // Null where the member was placed, or else the reason it could not be.
    public static string? PlaceSection(
        FamilyInstance framing,
        FramingZJustification justification,
        ElementAxis centroidFeet)
    {
        ArgumentNullException.ThrowIfNull(framing);

        var parameter = framing.get_Parameter(BuiltInParameter.Z_JUSTIFICATION);
        // Revit refusing the value fails the same way as a missing or read-only parameter.
        if (parameter is null || parameter.IsReadOnly || !parameter.Set((int)ToRevit(justification)))
        {
            return $"its z Justification could not be set to {justification}";
        }

        // At Center the line is left where it is.
        if (justification == FramingZJustification.Center)
        {
            return null;
        }

        // The offset is read only after the new justification is set, so it reflects that
        // justification.
        var argued = OffsetOf(framing);
        if (FramingSectionAxis.ToCurve(centroidFeet, argued) is not { } curve)
        {
            // The offset's own unsupported reason takes precedence over the sloped message.
            return argued.Unsupported
                ?? "it is sloped, so its center is not straight above or below its top or bottom";
        }

        ((LocationCurve)((Element)framing).Location!).Curve = RevitCreatorSupport.ToRevitCurve(in curve);
        return null;
    }

    // A null return means the parameter could not be read, never "unset".
    public static FramingZJustification? JustificationOf(Element element) =>
        element is FamilyInstance framing
            ? JustificationOf(framing, BuiltInParameter.Z_JUSTIFICATION)
            : null;

    private static ZJustification ToRevit(FramingZJustification justification)
    {
        // Bottom has no arm of its own; it and any unmatched value fall to the default.
        return justification switch
        {
            FramingZJustification.Top => ZJustification.Top,
            FramingZJustification.Center => ZJustification.Center,
            FramingZJustification.Origin => ZJustification.Origin,
            _ => ZJustification.Bottom,
        };
    }

    private static FramingZJustification? JustificationOf(FamilyInstance framing, BuiltInParameter id)
    {
        var parameter = framing.get_Parameter(id);
        // A parameter that is missing, not stored as an integer, or without a value reads as
        // unknown rather than as a default.
        if (parameter?.StorageType != StorageType.Integer || !parameter.HasValue)
        {
            return null;
        }

        // An integer outside the four known justifications also reads as null.
        return (ZJustification)parameter.AsInteger() switch
        {
            ZJustification.Top => FramingZJustification.Top,
            ZJustification.Center => FramingZJustification.Center,
            ZJustification.Origin => FramingZJustification.Origin,
            ZJustification.Bottom => FramingZJustification.Bottom,
            _ => null,
        };
    }

    private static bool HasIndependentEnds(FamilyInstance framing)
    {
        // Only a stored 1 counts as independent ends; anything else reads false.
        var parameter = framing.get_Parameter(BuiltInParameter.YZ_JUSTIFICATION);
        return parameter?.StorageType == StorageType.Integer
               && parameter.HasValue
               && parameter.AsInteger() == 1;
    }

    // Meters, not feet.
    private static double MetersOf(FamilyInstance framing, BuiltInParameter id)
    {
        return RevitLengthUnits.ToMeters(DoubleOf(framing, id));
    }

    private static double DoubleOf(FamilyInstance framing, BuiltInParameter id)
    {
        var parameter = framing.get_Parameter(id);
        // A missing or non-double parameter reads as 0, the same as a real zero.
        return parameter?.StorageType == StorageType.Double && parameter.HasValue
            ? parameter.AsDouble()
            : 0;
    }
}
