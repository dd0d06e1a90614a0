namespace RevitAddin.Core;

/// <summary>
/// Notice that queued changes are held while a Revit dialog or a selection
/// prompt is open.
/// </summary>
public sealed record RevitDialogBlockNotice
{
    public const string HoldName = "RevitDialogOpen";

    // Listed longest-prefix-first so `Dialog_Revit_X` strips whole rather than
    // to `Revit_X`.
    private static readonly string[] IdPrefixes = ["TaskDialog_", "Dialog_Revit_", "Dialog_"];

    public RevitDialogBlockNotice(string DialogId, int QueuedChanges, string? Message = null)
    {
        this.DialogId = DialogId;
        this.QueuedChanges = QueuedChanges;
        this.Message = Message;
    }

    /// <summary>
    /// The Revit dialog id, or a status string for a selection prompt.
    /// </summary>
    public string DialogId { get; init; }

    public int QueuedChanges { get; init; }

    /// <summary>
    /// The dialog's main instruction text, when available — advisory
    /// context only; never used as identity.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Best-effort "What happened" line: strip any known dialog-id prefix
    /// and split PascalCase and underscores into words —
    /// <c>TaskDialog_File_cant_save_references</c> -> "File cant save
    /// references", <c>DwgImport_Error</c> -> "Dwg import error".
    /// </summary>
    public string Title => TitleOf(DialogId);

    /// <summary>
    /// Only exactly one change uses the singular form. Zero reads "0 Lanlafen AI changes".
    /// </summary>
    public string Summary =>
        QueuedChanges == 1
            ? $"Revit is showing '{Title}'. 1 Lanlafen AI change waits until you close it."
            : $"Revit is showing '{Title}'. {QueuedChanges} Lanlafen AI changes wait until you close it.";

    public static string TitleOf(string dialogId)
    {
        ArgumentNullException.ThrowIfNull(dialogId);
        // The first prefix in list order wins, and at most one prefix is stripped.
        string? prefix = IdPrefixes.FirstOrDefault(p => dialogId.StartsWith(p, StringComparison.Ordinal));
        string rest = prefix == null ? dialogId : dialogId[prefix.Length..];

        // A lowercase letter followed by an uppercase one marks a word boundary;
        // an all-capitals acronym stays whole.
        var normalized = System.Text.RegularExpressions.Regex.Replace(rest, @"(?<=[a-z])(?=[A-Z])", "_");
        // Empty pieces from doubled, leading or trailing underscores are dropped, so no blank
        // words appear.
        string[] words = normalized
            .Split(['_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An id that is only a prefix, such as "Dialog_", leaves no words and falls back to "a
        // dialog".
        return words.Length == 0
            ? "a dialog"
            : string.Join(" ", words.Select((word, index) =>
                index == 0 || IsAllCapitals(word) ? word : word.ToLower(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// A single letter never counts as an acronym, so "A" becomes "a". Digits are not lowercase, so
    /// "42" counts as all capitals and is kept as is.
    /// </summary>
    private static bool IsAllCapitals(string word) => word.Length > 1 && word.All(letter => !char.IsLower(letter));

    public void Deconstruct(out string DialogId, out int QueuedChanges, out string? Message)
    {
        DialogId = this.DialogId;
        QueuedChanges = this.QueuedChanges;
        Message = this.Message;
    }
}
