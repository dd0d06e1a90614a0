namespace RevitAddin.Core;

/// <summary>
/// The busy-state phrase, in exactly ONE place, so the button face, the status line and the pane
/// title can no longer drift apart.
/// </summary>
public static class BusyHeadline
{
    /// <summary>The separator both composed headlines use.</summary>
    public const string Separator = " — ";

    /// <summary>
    /// The compact BUTTON FACE wording for a run state, e.g. "Updating model".
    /// </summary>
    public static string Bare(AddinRunState state) => Wording(state).Item1;

    /// <summary>The attributed headline — e.g. "Lanlafen AI is updating your model".</summary>
    public static string Attributed(AddinRunState state) => Wording(state).Item2;

    // The WORDING ladder, in ONE place — Bare and Attributed are two views of it (bare the
    // compact form, attributed the full "Lanlafen AI is …" sentence), so the state words can no
    // longer drift between the views.
    private static (string Bare, string Attributed) Wording(AddinRunState state) => state switch
    {
        AddinRunState.Running => ("Updating model", "Lanlafen AI is updating your model"),
        AddinRunState.Paused => ("Paused", "Lanlafen AI is paused"),
        AddinRunState.Stopped => ("Stopped", "Lanlafen AI is stopped"),
        // Never reached for a REAL state — but a stray cast value gets the brand.
        _ => ("Lanlafen AI", "Lanlafen AI"),
    };

    /// <summary>
    /// COMPOSE HEADLINE + IN-MOTION PHRASE into ONE sentence — "Lanlafen AI is updating your model — a
    /// particular phrase" (see <see cref="BusyPhrase"/>). A phrase that is null, empty or whitespace
    /// leaves the headline alone.
    /// </summary>
    public static string WithPhrase(string headline, string? phrase)
    {
        // Null or empty headlines throw, but a whitespace-only headline is accepted.
        ArgumentException.ThrowIfNullOrEmpty(headline);
        // The phrase is appended as given, e.g. "Lanlafen AI is updating your model — nearly
        // there".
        return string.IsNullOrWhiteSpace(phrase) ? headline : headline + Separator + phrase;
    }
}
