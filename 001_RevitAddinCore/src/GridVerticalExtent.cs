namespace RevitAddin.Core;

/// <summary>
/// The vertical extent every automatic grid should end at: a little past the
/// lowest and highest levels, so each grid spans the whole model. A pure
/// function of the levels' elevations, kept with the host's units.
/// </summary>
public static class GridVerticalExtent
{
    /// <summary>
    /// The tolerance, in feet, within which two extents count as the same.
    /// </summary>
    public const double ToleranceFeet = 0.01;

    /// <summary>
    /// The (bottom, top) covering every level plus a margin by which both ends
    /// reach past the outermost level; null when there are no levels, so the
    /// caller leaves the extent untouched.
    /// </summary>
    public static (double Bottom, double Top)? Span(
        IReadOnlyList<double> levelElevations,
        double margin)
    {
        // With no levels there is nothing to span.
        if (levelElevations.Count == 0)
        {
            return null;
        }

        var lowest = levelElevations[0];
        var highest = levelElevations[0];
        foreach (var elevation in levelElevations)
        {
            if (elevation < lowest)
            {
                lowest = elevation;
            }

            if (elevation > highest)
            {
                highest = elevation;
            }
        }

        // Example: levels 0, 3.5 and 10 with margin 1 give (-1, 11).
        return (lowest - margin, highest + margin);
    }

    /// <summary>
    /// The smallest extent covering the existing one and the requirement, or
    /// null when no end needs to move by more than the tolerance. Only
    /// automatic ends move, and with a previous span an end moves only when
    /// the requirement reaches past that span's end.
    /// </summary>
    public static (double Bottom, double Top)? Widen(
        (double Bottom, double Top) existing,
        (double Bottom, double Top) required,
        double tolerance,
        (double Bottom, double Top)? previousSpan = null,
        bool automaticBottom = true,
        bool automaticTop = true)
    {
        // With no previous span, an automatic end may always widen. With one, it widens only past
        // that span's end by more than the tolerance. Example: previous bottom -1, tolerance 0.01:
        // a required -1.005 stays put, -2 widens.
        var wideBottom = automaticBottom
            && (previousSpan is not { } previous
                || required.Bottom < previous.Bottom - tolerance);
        var wideTop = automaticTop
            && (previousSpan is not { } previousTop
                || required.Top > previousTop.Top + tolerance);
        // Min and Max mean an end only ever moves outward, never shrinking the existing extent.
        var bottom = wideBottom ? Math.Min(existing.Bottom, required.Bottom) : existing.Bottom;
        var top = wideTop ? Math.Max(existing.Top, required.Top) : existing.Top;
        // Example: existing (0, 10), required (-1, 10.005), tolerance 0.01 gives (-1, 10), because
        // the top's move is within tolerance.
        return existing.Bottom - bottom <= tolerance && top - existing.Top <= tolerance
            ? null
            : (bottom, top);
    }

    /// <summary>Whether a required extent differs from the one last swept.</summary>
    public static bool SpanChanged(
        (double Bottom, double Top)? swept,
        (double Bottom, double Top)? required,
        double tolerance)
    {
        // A null requirement (no levels) never triggers a sweep.
        if (required is not { } need)
        {
            return false;
        }

        // No prior sweep always counts as changed.
        return swept is not { } done
            || Math.Abs(need.Bottom - done.Bottom) > tolerance
            || Math.Abs(need.Top - done.Top) > tolerance;
    }

    /// <summary>Whether a sweep was remembered for the document with this key.</summary>
    public static bool Remembers(SweptLevelSpan? swept, string documentKey)
        => swept is { } spanned
            && string.Equals(spanned.DocumentKey, documentKey, StringComparison.Ordinal);

    /// <summary>
    /// A sweep remembered for another document counts as none, so a different document is swept
    /// again.
    /// </summary>
    public static bool ShouldSweep(
        SweptLevelSpan? swept,
        string documentKey,
        (double Bottom, double Top)? required)
        => SpanChanged(
            Remembers(swept, documentKey) ? swept!.Value.Span : null,
            required,
            ToleranceFeet);
}

/// <summary>What was swept, and over which document's levels.</summary>
public readonly record struct SweptLevelSpan(
    string DocumentKey,
    (double Bottom, double Top)? Span);
