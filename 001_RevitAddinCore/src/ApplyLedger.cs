namespace RevitAddin.Core;

/// <summary>
/// One place to ask what an apply round did and did not do.
///
/// <para>An element the payload names is bound, in flight, suspended, or reported. A round
/// that walks the accountable set and finds one in none of those states left it unaccounted.
/// <see cref="Unaccounted"/> is that check.</para>
/// </summary>
internal static class ApplyLedger
{
    /// <summary>The accountable keys nothing has decided, in first-seen order.</summary>
    internal static IReadOnlyList<string> Unaccounted(
        IEnumerable<string> accountable,
        IReadOnlySet<string> bound,
        IReadOnlySet<string> inFlight,
        IReadOnlySet<string> suspended,
        IReadOnlySet<string> reported) =>
        accountable
            .Distinct(StringComparer.Ordinal)
            .Where(name => !bound.Contains(name) && !inFlight.Contains(name) &&
                           !suspended.Contains(name) && !reported.Contains(name))
            .ToList();
}
