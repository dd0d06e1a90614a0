namespace RevitAddin.Core;

/// <summary>
/// The inapplicable-intent report for the add-in's own refusal of forward sync on a
/// diverged model, stated once here.
/// </summary>
public static class DivergenceInapplicableIntent
{
    public const string Element = "forward-sync";

    public const string Field = "divergence";

    /// <summary>
    /// The two retired reasons the report once carried — a reserved save slot, and an
    /// unsaved model that is not divergence — named so a report still carrying either is
    /// recognisable as what it was.
    /// </summary>
    public const string RetiredSafeModeField = "safe_mode";
    /// <summary>
    /// These names are kept only so older reports can be recognised. Stalled never emits them; it
    /// always uses Field.
    /// </summary>
    public const string RetiredUnsavedDocumentField = "unsaved_document";

    public static InapplicableIntent Stalled(int pendingCount, int neverAttemptedCount)
    {
        // pendingCount is the whole backlog; neverAttemptedCount is the part the loop
        // stopped before reaching, which has no finding of its own. The two are different
        // numbers, and the sentence has to keep them that way.
        var waitingPhrase = pendingCount > 0 ? $", {pendingCount} change(s) waiting" : string.Empty;
        // Both phrases are empty when their count is 0. For example, pendingCount 5 and
        // neverAttemptedCount 2 give ", 5 change(s) waiting" followed by the plural sentence. A
        // count of 1 switches to the singular wording.
        var neverAttemptedPhrase = neverAttemptedCount > 0
            ? $" {CountPhrase.Of(neverAttemptedCount, "waiting change")} "
              + (neverAttemptedCount == 1
                  ? "was never attempted — the loop stopped before reaching it, "
                    + "so it has no finding of its own."
                  : "were never attempted — the loop stopped before reaching them, "
                    + "so they have no finding of their own.")
            : string.Empty;

        return new InapplicableIntent(
            Element,
            Field,
            "keep Revit in step with the design",
            $"Revit has stopped keeping up with the design — nothing landed in "
                + $"3 passes in a row{waitingPhrase}.",
            "Lanlafen AI ran with a document open and committed nothing to Revit for "
                + "that many passes." + neverAttemptedPhrase
                + " A further design edit, a document switch, a loaded family, or an "
                + "edit taken back from Revit starts a fresh attempt; the add-in log's "
                + "[apply] lines show what each pass is doing.",
            "high");
    }
}
