namespace RevitAddin.Core;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitAddin.Core.Wire;

/// <summary>
/// The byte format of the survey-frame identity carried by a ProjectInfo instance
/// parameter, read BACK from Revit on the next apply and compared with what the bind
/// now stamps. The carrier answers "which frame do these coordinates mean, and at what
/// height?" — state that survives between bridge runs.
///
/// The encoding is the survey frame's JSON serialization.
/// </summary>
public static class SurveyFrameCarrier
{
    /// <summary>The DSL field every comparison names — the frame, declared once in
    /// the project context.</summary>
    public const string Field = "project_context.survey_frame";

    /// <summary>The carrier parameter's name.</summary>
    public const string AxesParameter = "FennoRa_SiteSurveyFrameAxes";

    /// <summary>The ledger key of the measured height, read by
    /// <see cref="StatedHeight"/> when the carried frame states no elevation.</summary>
    public const string MeasuredHeight = "ProjectLocation.measured_elevation_m";

    /// <summary>The ledger key of the shared location's stable Revit UniqueId: a
    /// DIFFERENT shared location is a different survey.</summary>
    public const string LocationId = "ProjectLocation.unique_id";

    /// <summary>Absolute tolerance for lengths compared after a text round trip.</summary>
    private const double LengthTolerance = 1e-6; // m

    /// <summary>The writer: the frame as JSON text.</summary>
    public static string Text(SurveyFrame frame) =>
        JsonSerializer.Serialize(frame);

    /// <summary>
    /// Malformed text throws from the serializer. The JSON literal null throws here, so any
    /// comparison of stamped text can throw.
    /// </summary>
    public static SurveyFrame Parse(string text) =>
        JsonSerializer.Deserialize<SurveyFrame>(text)
        ?? throw new InvalidOperationException("The survey frame is missing.");

    /// <summary>Value identity within the length tolerance: rotation is compared modulo
    /// a turn so an identical placement whichever way the platform happened to wind it
    /// still matches; elevations match when both are within tolerance or both absent.
    /// Two absent texts are the same; one absent text is not.</summary>
    public static bool Same(string? first, string? second)
    {
        // Two absent texts are equal. One absent text is never equal to a present one.
        if (first is null || second is null)
        {
            return first == second;
        }

        var a = Parse(first);
        var b = Parse(second);
        return Math.Abs(a.EastingM - b.EastingM) <= LengthTolerance
            && Math.Abs(a.NorthingM - b.NorthingM) <= LengthTolerance
            && Math.Abs(Math.IEEERemainder(a.RotationRad - b.RotationRad, 2 * Math.PI)) <= 1e-9
            && ((a.ElevationM, b.ElevationM) is (double x, double y)
                ? Math.Abs(x - y) <= LengthTolerance
                : a.ElevationM == b.ElevationM);
    }

    /// <summary>True when a stamped text is the identity frame: zero easting, northing
    /// and rotation, and no elevation. An absent text is not.</summary>
    public static bool IsIdentity(string? text)
        => text is not null && Same(text, Text(new SurveyFrame { EastingM = 0, NorthingM = 0, RotationRad = 0 }));

    /// <summary>The measured height to report. With no carried frame, the measured
    /// value unless it is zero within tolerance. With a carried frame that states an
    /// elevation, the measured value. Otherwise null when the ledger's
    /// <see cref="MeasuredHeight"/> value parses and equals the measured value within
    /// tolerance, else the measured value.</summary>
    public static double? StatedHeight(double measured, IReadOnlyDictionary<string, string>? stamp)
    {
        // A null stamp and a stamp without the field are treated alike.
        var carried = stamp?.GetValueOrDefault(Field);
        if (carried is null)
        {
            // No carried frame: a zero measured height states nothing.
            return !(Math.Abs(measured) <= LengthTolerance) ? measured : null;
        }

        var stated = Parse(carried).ElevationM;
        // The stamp is non-null here because the carried text came from it. Null is returned only
        // when the frame states no elevation and the ledger mirror parses and equals the measured
        // height within tolerance.
        return stated.HasValue || !stamp!.TryGetValue(MeasuredHeight, out var recorded)
               || !double.TryParse(recorded,
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var mirror)
               || !(Math.Abs(measured - mirror) <= LengthTolerance)
            ? measured
            : null;
    }
}
