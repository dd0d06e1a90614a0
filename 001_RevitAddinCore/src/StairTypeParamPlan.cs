namespace RevitAddin.Core;

// Maps the composer's nosing projection and riser kind to the stair
// type's native parameters. The phase duplicates the type per stair,
// sets the parameters on it, and assigns it to the built stair; a
// mapping the type cannot honor is reported as inapplicable, it is
// never imitated.
public static class StairTypeParamPlan
{
    // Tolerance for comparing landing thicknesses.
    internal const double LandingThicknessToleranceMeters = 0.001;

    /// <summary>
    /// Comparisons against these are ordinal and case-sensitive.
    /// </summary>
    public const string RiserKindOpen = "open";
    public const string RiserKindClosed = "closed";
    public const string RiserKindUndercut = "undercut";

    // One landing type serves the whole stair, so a single thickness
    // applies to all landings. Returns that shared value, or null
    // when the landings don't share one or no thickness is requested.
    public static double? LandingThicknessMeters(IReadOnlyList<StairLandingData> landings)
    {
        ArgumentNullException.ThrowIfNull(landings);
        // An empty list or a non-positive first thickness means no request, and the other landings
        // are then not examined.
        if (landings.Count == 0 || landings[0].ThicknessMeters <= 0)
        {
            return null;
        }
        var requested = landings[0].ThicknessMeters;
        // Each landing is compared with the first, not with each other. For example, 0.200 and
        // 0.2008 pass, while 0.200 and 0.2015 give null. The returned value is the first
        // landing's.
        return landings.All(landing => Math.Abs(landing.ThicknessMeters - requested) <= LandingThicknessToleranceMeters)
            ? requested
            : null;
    }

    // Inapplicable-intent wording for a landing whose type could not
    // honor the requested thickness; null when the thickness was
    // honored. An assembled stair gets its own wording.
    public static InapplicableIntent LandingThicknessMismatch(
        string stairName, int landingIndex, double requestedMeters, double actualMeters, bool assembledStair)
    {
        // The Honored case returns null even though the declared type is non-nullable, so callers
        // must null-check the result.
        if (HostThicknessOutcome.Evaluate(requestedMeters, actualMeters, LandingThicknessToleranceMeters).Verdict == HostThicknessVerdict.Honored)
        {
            return null!;
        }
        return new InapplicableIntent(
            stairName,
            $"landings[{landingIndex}].thickness",
            $"{requestedMeters} m",
            $"{actualMeters} m",
            assembledStair
                ? "On an assembled stair Revit sets the landing depth from the stair's construction, not the landing type, so FennoRa cannot set it; to get the design thickness, use a cast-in-place stair type."
                : "The native landing type could not honor this thickness. Revit sets a thickness only on a monolithic landing type, and one landing type serves the whole stair: the document has no monolithic landing type to copy, or the stair's landings ask for differing thicknesses.",
            "high");
    }

    // Tread depth a flight needs: a straight flight its own; an arc
    // flight the centerline arc per tread, less half a millimetre,
    // never below the thickness tolerance.
    public static double RequiredTreadDepthMeters(StairFlightData flight)
    {
        if (flight.IsStraight)
        {
            return flight.TreadDepthMeters;
        }
        // Treads are one fewer than risers, with a minimum of 1. Example: sweep π/2, inner radius
        // 1.0 and width 1.2 give a centerline of 1.6 m. With 11 risers that is 2.513 / 10 − 0.0005
        // ≈ 0.2508 m. Abs makes a negative sweep give the same depth.
        var treads = Math.Max(flight.RiserCount - 1, 1);
        var centerlineRadius = flight.InnerRadiusMeters + (flight.WidthMeters / 2.0);
        return Math.Max(
            (Math.Abs(flight.SweepAngleRadians) * centerlineRadius / treads) - 0.0005,
            LandingThicknessToleranceMeters);
    }

    // The composer's two declarations as one native-type intent:
    // every flight that speaks must agree per field; where flights
    // disagree, the first supplied holds and the notes say what fell
    // away. A silent flight contradicts nothing; no declaration at
    // all means no intent, and the type keeps inheriting.
    public static StairTypeIntent? ForFlights(IReadOnlyList<StairFlightData> flights)
    {
        ArgumentNullException.ThrowIfNull(flights);
        double? nosing = null;
        string? riserKind = null;
        var declared = false;
        var notes = new List<string>();
        foreach (var flight in flights)
        {
            if (flight.NosingProjectionMeters is null && flight.RiserKind is null)
            {
                continue;
            }
            if (!declared)
            {
                nosing = flight.NosingProjectionMeters;
                riserKind = flight.RiserKind;
                declared = true;
                continue;
            }
            // Values are compared by exact equality, with no tolerance, so 0.02 and 0.0200001
            // produce a note.
            if (nosing is null)
            {
                nosing = flight.NosingProjectionMeters;
            }
            else if (flight.NosingProjectionMeters is not null && nosing != flight.NosingProjectionMeters)
            {
                notes.Add($"nosing_projection: kept {nosing}m, " + $"dropped {flight.NosingProjectionMeters}m from later flight");
            }
            if (riserKind is null)
            {
                riserKind = flight.RiserKind;
            }
            else if (flight.RiserKind is not null && riserKind != flight.RiserKind)
            {
                notes.Add($"riser_kind: kept {riserKind}, " + $"dropped {flight.RiserKind} from later flight");
            }
        }
        if (!declared)
        {
            return null;
        }
        // Notes are empty when every declaring flight agrees.
        return new StairTypeIntent(nosing, riserKind, notes.AsReadOnly());
    }

    // Name of the per-stair duplicate type; suffixes from earlier
    // duplicates are stripped so they do not pile up.
    public static string DuplicateTypeName(string baseTypeName, string stairName)
        => RevitNameSanitizer.Sanitize(StripOwnedSuffixes(baseTypeName) + " (FennoRa " + stairName + ")");

    private static string StripOwnedSuffixes(string typeName)
    {
        var name = typeName;
        while (true)
        {
            // Strips one owned suffix per pass, working from the end. A name carrying two earlier
            // suffixes is reduced to its base after two passes. Nothing is stripped unless the
            // name ends with ')'.
            var index = name.LastIndexOf(" (FennoRa ", StringComparison.Ordinal);
            if (index < 0 || !name.EndsWith(')'))
            {
                return name;
            }
            name = name.Substring(0, index);
        }
    }

    /// <summary>
    /// Any value other than exactly "open" counts as risers present, including unrecognised
    /// strings.
    /// </summary>
    public static bool RisersPresent(string riserKind) => riserKind != RiserKindOpen;

    public static bool RisersSlanted(string riserKind) => riserKind == RiserKindUndercut;

    public static InapplicableIntent UndercutSlantInapplicableIntent(string stairName)
        => new InapplicableIntent(
            stairName,
            "riser_kind",
            "undercut (slanted riser)",
            "risers present, flat (not slanted)",
            "the resolved stair type's slanted-riser parameter is absent or read-only; risers were still turned on",
            "high");

    public static InapplicableIntent UnsupportedFieldInapplicableIntent(string stairName, string field, string requested)
        => new InapplicableIntent(
            stairName,
            field,
            requested,
            "(unchanged — stair type's inherited value)",
            "the resolved stair type's " + field + " parameter is absent or read-only on this Revit version/template",
            "high");
}
