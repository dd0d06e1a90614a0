namespace RevitAddin.Core;

/// <summary>
/// The outcome of seating a type's thickness: whether the placed type carries the requested thickness
/// (within tolerance) or is a fallback, and the host's actual value.
/// </summary>
public readonly record struct HostThicknessOutcome(HostThicknessVerdict Verdict, double ActualMeters)
{
    /// <param name="requestedMeters">The requested thickness.</param>
    /// <param name="actualMeters">The host's measured thickness.</param>
    /// <param name="toleranceMeters">The equality tolerance.</param>
    public static HostThicknessOutcome Evaluate(
        double requestedMeters,
        double actualMeters,
        double toleranceMeters)
        => new(Math.Abs(actualMeters - requestedMeters) <= toleranceMeters
                ? HostThicknessVerdict.Match
                : HostThicknessVerdict.Fallback,
            actualMeters);
}

/// <summary>
/// Reports a thickness outcome to a sink: clean on a match, otherwise an inapplicable intent naming the
/// requested and actual thickness.
/// </summary>
public static class HostThicknessReport
{
    /// <summary>
    /// Does nothing without a sink, without a positive requested thickness, or without a measured
    /// actual thickness.
    /// </summary>
    /// <param name="elementNoun">
    /// <c>wall</c>/<c>floor</c> — names what was placed in the human-facing statement.
    /// </param>
    public static void Report(
        IInapplicableIntentSink sink,
        string sourceName,
        string elementNoun,
        double requestedMeters,
        double? actualMeters,
        double toleranceMeters,
        string field = "thickness")
    {
        // Returns before reporting anything, clean or otherwise, when there is no sink, the
        // request is zero or negative, or the actual thickness is unmeasured.
        if (sink is null || requestedMeters <= 0 || actualMeters is not { } actual) return;
        // The tolerance is inclusive. With 0.2 m requested and a 0.0005 m tolerance, 0.2005 m
        // still matches but 0.201 m is a fallback.
        var outcome = HostThicknessOutcome.Evaluate(requestedMeters, actual, toleranceMeters);
        // A mismatch prints the requested value as given and the actual value to at most four
        // decimals, so 0.20049 reads "0.2005 m".
        if (outcome.Verdict == HostThicknessVerdict.Match)
        {
            // A match clears the same field a mismatch would report.
            sink.ReportClean(sourceName, field);
            return;
        }
        // Only the default field carries the host's actual thickness.
        sink.Report(new InapplicableIntent(
            sourceName, field, $"{requestedMeters} m", $"{outcome.ActualMeters:0.####} m",
            $"{elementNoun} placed with a fallback {elementNoun} type (its thickness differs from "
            + "the requested value)",
            "high",
            field == "thickness" ? outcome.ActualMeters : null));
    }
}
