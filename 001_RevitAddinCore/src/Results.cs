/*
 * Parses and seats the points of an import findings request. Parse turns a JSON points array into
 * ImportFindingPoint values and rejects the whole request on the first malformed point. Seat then
 * matches each point's level name, optional level uid and elevation against the given Revit
 * levels, splitting the points into seated findings and unresolved ones.
 */
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>An observable point awaiting level resolution and seating.</summary>
public readonly record struct ImportFindingPoint(
    string Id,
    string Level,
    double Elevation,
    double X,
    double Y,
    string LevelUid = "")
{
    public const string RequestKind = "import_findings_request";

    /// <summary>Parse the request side of the two-phase import finding exchange.</summary>
    public static IReadOnlyList<ImportFindingPoint> Parse(JsonElement points)
    {
        if (points.ValueKind != JsonValueKind.Array)
        {
            throw new ArgumentException($"{RequestKind} requires a 'points' array");
        }

        List<ImportFindingPoint> parsed = [];
        // The index lets an error name the offending point: a bad third point reports
        // "import_findings_request point 2: needs a numeric 'x'".
        int index = 0;
        foreach (JsonElement point in points.EnumerateArray())
        {
            try
            {
                parsed.Add(One(point));
            }
            catch (ArgumentException exception)
            {
                throw new ArgumentException($"{RequestKind} point {index}: {exception.Message}", exception);
            }
            index++;
        }
        return parsed;
    }

    private static ImportFindingPoint One(JsonElement point)
    {
        if (point.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("must be an object");
        }
        return new(
            Text(point, "id"),
            Text(point, "level"),
            Number(point, "elevation"),
            Number(point, "x"),
            Number(point, "y"),
            OptionalLevelUid(point));
    }

    /// <summary>Accept points that omit the document level uid.</summary>
    private static string OptionalLevelUid(JsonElement point)
    {
        // An absent or JSON null level_uid becomes the empty string, but any other value must
        // still be a non-empty string.
        if (point.TryGetProperty("level_uid", out JsonElement value) && value.ValueKind != JsonValueKind.Null)
        {
            return Text(point, "level_uid");
        }
        return string.Empty;
    }

    private static string Text(JsonElement point, string name)
    {
        // Missing, non-string and empty values all fail, while whitespace-only text is accepted.
        string? value = point.TryGetProperty(name, out JsonElement property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
        return string.IsNullOrEmpty(value) ? throw new ArgumentException($"needs a non-empty '{name}'") : value;
    }

    /// <summary>
    /// Integers and decimals both pass as JSON numbers; a number that cannot be read as a double is
    /// rejected as well.
    /// </summary>
    private static double Number(JsonElement point, string name) =>
        point.TryGetProperty(name, out JsonElement property)
        && property.ValueKind == JsonValueKind.Number
        && property.TryGetDouble(out double value)
            ? value
            : throw new ArgumentException($"needs a numeric '{name}'");

    /// <summary>
    /// Resolve each requested level and separate what resolved from what did not.
    /// </summary>
    public static (IReadOnlyList<SeatedImportFinding> seated, IReadOnlyList<ImportFindingPoint> unresolved) Seat(
        IReadOnlyList<ImportFindingPoint> points,
        IReadOnlyList<LevelCandidate> levels)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(levels);

        List<SeatedImportFinding> seated = [];
        List<ImportFindingPoint> unresolved = [];
        foreach (ImportFindingPoint point in points)
        {
            // Elevation is converted to feet and the level name goes through RevitName.FromDsl
            // before matching; a negative index means no level matched.
            int index = LevelResolution.PickIndex(levels, RevitLengthUnits.ToFeet(point.Elevation), new LevelRef(
                RevitName.FromDsl(point.Level),
                point.LevelUid));
            if (index < 0)
            {
                unresolved.Add(point);
                continue;
            }

            // The finding keeps the matched level's own elevation in feet rather than the point's
            // requested elevation, and both lists keep input order.
            seated.Add(new(point, levels[index].ElevationFeet));
        }
        return (seated, unresolved);
    }
}

/// <summary>An observable point bound to the Revit level it sits on.</summary>
public readonly record struct SeatedImportFinding(ImportFindingPoint Point, double LevelElevation);
