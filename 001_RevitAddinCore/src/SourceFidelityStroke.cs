/*
 * Parses the overlay's 'views' JSON array into one flat list of strokes, each tagged Missing or
 * Extra and carrying its view's elevation. For each view, Parse reads the required finite
 * elevation_m, then ParseKind appends that view's 'missing' segments and then its 'extra' segments
 * to the shared list. Any malformed element throws ArgumentException with a message naming the
 * view and segment index. The combined total is capped at MaxStrokes.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public enum SourceFidelityStrokeKind
{
    Missing,
    Extra,
}

/// One source line/segment at a given level elevation. The payload is
/// views each carrying `{elevation_m, missing: [[x1,y1,x2,y2], ...], extra: [...]}`;
/// the view's elevation is attached to every stroke of that view.
public readonly record struct SourceFidelityStroke(
    SourceFidelityStrokeKind Kind,
    double ElevationMeters,
    double X1,
    double Y1,
    double X2,
    double Y2)
{
    public const string RequestKind = "source_fidelity_overlay_request";
    /// <summary>
    /// The cap covers all views and both kinds together, because ParseKind checks the shared list's
    /// count. Once the list is full, remaining segments are dropped without error.
    /// </summary>
    public const int MaxStrokes = 20000;

    public static IReadOnlyList<SourceFidelityStroke> Parse(JsonElement views)
    {
        if (views.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"{RequestKind} requires a 'views' array");

        var strokes = new List<SourceFidelityStroke>();
        // Used only to label error messages.
        var viewIndex = 0;
        foreach (var view in views.EnumerateArray()) {
            if (view.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"{RequestKind} view {viewIndex}: must be an object");
            var elevation = FiniteNumber(view, "elevation_m", $"{RequestKind} view {viewIndex}");
            // Missing is read before extra, so when the cap is reached in a view's 'missing'
            // array, that view's extra segments and those of every later view are dropped. Later
            // views still have their elevation validated.
            ParseKind(view, "missing", SourceFidelityStrokeKind.Missing, elevation, viewIndex, strokes);
            ParseKind(view, "extra", SourceFidelityStrokeKind.Extra, elevation, viewIndex, strokes);
            viewIndex++;
        }
        return strokes;
    }

    private static void ParseKind(
        JsonElement view,
        string propertyName,
        SourceFidelityStrokeKind kind,
        double elevation,
        int viewIndex,
        List<SourceFidelityStroke> target)
    {
        // An absent or null property adds nothing. Any other non-array value throws.
        if (!view.TryGetProperty(propertyName, out var segments)) return;
        if (segments.ValueKind == JsonValueKind.Null) return;
        if (segments.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"{RequestKind} view {viewIndex}: '{propertyName}' must be an array");
        var index = 0;
        foreach (var segment in segments.EnumerateArray()) {
            // This check runs before validation, so segments past the cap are never inspected, and
            // a malformed one there does not throw.
            if (target.Count >= MaxStrokes) return;
            // The length check guarantees that the coordinate loop fills exactly indices 0 through
            // 3.
            if (segment.ValueKind != JsonValueKind.Array || segment.GetArrayLength() != 4)
                throw new ArgumentException(
                    $"{RequestKind} view {viewIndex} {propertyName}[{index}]: must be a 4-number [x1, y1, x2, y2] array");
            var coords = new double[4];
            var coordIndex = 0;
            foreach (var coord in segment.EnumerateArray()) {
                if (coord.ValueKind != JsonValueKind.Number || !coord.TryGetDouble(out var value) || !double.IsFinite(value))
                    throw new ArgumentException(
                        $"{RequestKind} view {viewIndex} {propertyName}[{index}]: coordinate {coordIndex} must be a finite number");
                coords[coordIndex++] = value;
            }
            target.Add(new SourceFidelityStroke(kind, elevation, coords[0], coords[1], coords[2], coords[3]));
            index++;
        }
    }

    /// <summary>
    /// An absent, non-numeric or non-finite value all give the same message, e.g.
    /// "source_fidelity_overlay_request view 2: needs a finite numeric 'elevation_m'".
    /// </summary>
    private static double FiniteNumber(JsonElement obj, string name, string prefix)
        => obj.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetDouble(out var d)
           && double.IsFinite(d)
            ? d
            : throw new ArgumentException(prefix + ": needs a finite numeric '" + name + "'");
}
