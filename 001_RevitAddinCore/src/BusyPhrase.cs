namespace RevitAddin.Core;

/// <summary>
/// THE BUSY PHRASE — a qualitative description of how far a drain has come. The counts are never
/// composed into prose; only a bracketed phrase is shown.
/// </summary>
public static class BusyPhrase
{
    /// <summary>The phrase for a drain of <paramref name="remaining"/> pending calls against its
    /// <paramref name="total"/> baseline. A remaining count above the total reads as more work just
    /// arriving.</summary>
    public static string For(int remaining, int total)
    {
        // Checked first, so a zero or negative baseline never reaches the division.
        if (total <= 0)
        {
            return "getting started";
        }

        // Must precede the ratio, where remaining above total would give a negative share and read
        // as "getting started".
        if (remaining > total)
        {
            return "more work just came in";
        }

        if (remaining <= 0)
        {
            return "finishing up";
        }

        // Total 10, remaining 3 gives 0.7, which reads "well under way".
        var done = (double)(total - remaining) / total;
        return done switch
        {
            <= 0.0 => "getting started",
            < 0.15 => "just getting going",
            < 0.30 => "lots of work left",
            < 0.45 => "plenty still to do",
            < 0.60 => "working through it",
            < 0.75 => "well under way",
            < 0.85 => "making good progress",
            < 0.93 => "nearly there",
            < 0.98 => "almost done",
            _ => "finishing up",
        };
    }
}
