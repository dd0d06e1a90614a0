using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// A word for the diary on what the provenance ledger would say, before
/// anything uses what it would say.
/// <para>
/// Each line names the element that was about to lose something and is
/// prefixed so a reader of the diary cannot mistake it for a decision.
/// </para>
/// </summary>
public static class ProvenanceShadow
{
    public static string RebuildHold(
        string name,
        IReadOnlyList<DependentElement> losses,
        Func<long, ElementProvenance> provenanceOf)
    {
        ArgumentNullException.ThrowIfNull(losses);
        ArgumentNullException.ThrowIfNull(provenanceOf);
        // Each verdict is read once, so the clear-or-keep decision and the listed verdicts come
        // from the same answers.
        var verdicts = losses.Select(loss => provenanceOf(loss.Id)).ToArray();
        return Line(
            "rebuild",
            name,
            Clears(verdicts),
            string.Join(", ", losses.Select((loss, i) => $"{Id(loss.Id)}={verdicts[i]}")));
    }

    public static string DeleteHold(string name, long elementId, ElementProvenance provenance)
        => Line("delete", name, Clears(new[] { provenance }), $"{Id(elementId)}={provenance}");

    /// <summary>
    /// A keeper applied only to objects the ledger recorded Lanlafen saying it made.
    /// </summary>
    private static bool Clears(IReadOnlyCollection<ElementProvenance> verdicts)
        => verdicts.Count > 0 && verdicts.All(verdict => verdict == ElementProvenance.MadeByFennoRa);

    /// <summary>
    /// For example: [provenance-shadow] delete hold on 'Door': provenance would clear it
    /// (42=MadeByFennoRa). An empty loss list always reads "keep", since clearing needs at least
    /// one verdict.
    /// </summary>
    private static string Line(string hold, string name, bool clears, string verdicts)
        => $"[provenance-shadow] {hold} hold on '{name}': provenance would "
           + $"{(clears ? "clear" : "keep")} it ({verdicts})";

    /// <summary>
    /// Formatted without the current culture, so the diary text does not vary with the machine's
    /// settings.
    /// </summary>
    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);
}
