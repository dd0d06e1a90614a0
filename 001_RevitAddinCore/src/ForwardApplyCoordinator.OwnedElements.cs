namespace RevitAddin.Core;

public sealed partial class ForwardApplyCoordinator
{
    /// <summary>
    /// The elements bound in one document: each bound row of that document (a row with no document
    /// key counts as the document's), with its element id and the command last written to it.
    /// </summary>
    public IReadOnlyList<OwnedElement> OwnedElementsIn(string? documentKey)
    {
        lock (_gate)
            return _applied
                .Where(pair => !DocumentMismatch(pair.Value.DocumentKey, documentKey))
                .Select(pair => new OwnedElement(pair.Key, pair.Value.ElementId, pair.Value.LastWritten))
                .ToArray();
    }
}
