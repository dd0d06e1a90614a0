namespace RevitAddin.Core;

public static class ChangeAttribution
{
    // A write is Lanlafen AI's unless it is an undo or redo, when an operation is open on the
    // document or the document names Lanlafen AI as its author.
    public static bool ByFennoRa(bool undoOrRedo, bool operationOpenOnTheDocument,
        bool documentFennoRaAuthors) =>
        !undoOrRedo && (operationOpenOnTheDocument || documentFennoRaAuthors);

    // A committed transaction not attributed to Lanlafen AI whose names all carry the Lanlafen AI prefix.
    public static bool IsUnrecognizedFennoRaWrite(
        bool byFennoRa, bool committed,
        Func<IReadOnlyCollection<string>?> transactionNames)
    {
        ArgumentNullException.ThrowIfNull(transactionNames);
        // The names are only fetched for a committed write not attributed to Lanlafen AI. A null
        // or empty collection gives false.
        return !byFennoRa && committed &&
            transactionNames() is { Count: > 0 } names && names.All(name => name.StartsWith("Lanlafen AI: ", StringComparison.Ordinal));
    }
}
