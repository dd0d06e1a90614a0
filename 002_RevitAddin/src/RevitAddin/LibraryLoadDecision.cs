namespace RevitAddin;

/// <summary>
/// The verdict on one library family once Revit has opened its file: loaded, kept as the project had
/// it, refused (and removed again by the caller) or failed, with the reason reported for a failure and
/// the name reported for a success.
/// </summary>
internal sealed record LibraryLoadDecision(
    LibraryLoadVerdict Verdict,
    string? LoadedName,
    string? FailureReason,
    string? Warning)
{
    /// <summary>The failure reason when a Revit dialog came up during the load and was canceled.</summary>
    internal static string DialogFailureReason(string? canceledDialogId) =>
        string.IsNullOrEmpty(canceledDialogId)
            ? "Revit asked a question during the load, which was canceled"
            : $"Revit asked a question during the load ({canceledDialogId}), which was canceled";

    /// <summary>
    /// A canceled dialog fails the family (and refuses what it loaded); a file that gave no symbol is
    /// kept only when the project already holds the family; a loaded family the refusal check names is
    /// refused; otherwise the family is loaded under the name Revit gave it.
    /// </summary>
    internal static LibraryLoadDecision Decide(
        string familyName,
        IReadOnlyList<string> catalogTypes,
        bool hasSymbol,
        string? loadedFamilyName,
        bool typesFromCatalog,
        bool dialogCanceled,
        Func<bool> familyPresent,
        Func<string?> refusal,
        string? canceledDialogId)
    {
        ArgumentNullException.ThrowIfNull(catalogTypes);
        ArgumentNullException.ThrowIfNull(familyPresent);
        ArgumentNullException.ThrowIfNull(refusal);
        if (dialogCanceled)
            return new(loadedFamilyName is null ? LibraryLoadVerdict.Fail : LibraryLoadVerdict.Refuse, null,
                DialogFailureReason(canceledDialogId), null);
        if (!hasSymbol)
        {
            // A catalog family that stopped at a row, or a whole file Revit did not take.
            if (typesFromCatalog)
                return new(loadedFamilyName is null ? LibraryLoadVerdict.Fail : LibraryLoadVerdict.Refuse, null,
                    $"Revit did not load the types {string.Join(", ", catalogTypes)} from the library's type catalog", null);
            return familyPresent()
                ? new(LibraryLoadVerdict.KeepExisting, familyName, null,
                    $"the project already has a family '{familyName}', which is kept")
                : new(LibraryLoadVerdict.Fail, null, "Revit did not load the family file", null);
        }
        if (refusal() is { } refused)
            return new(LibraryLoadVerdict.Refuse, null, $"the loaded family was refused: {refused}", null);
        string name = string.IsNullOrEmpty(loadedFamilyName) ? familyName : loadedFamilyName;
        return new(LibraryLoadVerdict.Load, name, null,
            name == familyName ? null : $"Revit named the family '{name}', not '{familyName}'");
    }
}
