// Stand-in for Revit's API (Autodesk.Revit.DB): the failures of a committing transaction, given to
// its preprocessor (and to FailuresProcessing) to delete warnings and resolve errors.
namespace Autodesk.Revit.DB;

public partial class FailuresAccessor
{
    private readonly Document _document;
    private readonly string _transactionName;
    private readonly List<FailureMessage> _messages;
    private FailureHandlingOptions _options;

    internal FailuresAccessor(Document document, string transactionName, List<FailureMessage> messages, FailureHandlingOptions options)
    {
        _document = document;
        _transactionName = transactionName;
        _messages = messages;
        _options = options;
    }

    internal IReadOnlyList<FailureMessage> Remaining => _messages;

    public Document GetDocument() => _document;
    public string GetTransactionName() => _transactionName;
    /// <summary>
    /// Fixed true here; Revit gives false while the transaction is being rolled back.
    /// </summary>
    public bool IsTransactionBeingCommitted() => true;
    public bool IsValidObject => true;

    public IList<FailureMessageAccessor> GetFailureMessages() => _messages.Select(m => new FailureMessageAccessor(m)).ToList();
    public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity)
        => _messages.Where(m => m.Severity == severity).Select(m => new FailureMessageAccessor(m)).ToList();

    public FailureSeverity GetSeverity() => _messages.Count == 0 ? FailureSeverity.None : _messages.Max(m => m.Severity);

    public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();
    internal FailureHandlingOptions Options => _options;

    public void DeleteAllWarnings() => _messages.RemoveAll(m => m.Severity == FailureSeverity.Warning);

    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.GetSeverity() != FailureSeverity.Warning)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
        _messages.Remove(failure.Message);
    }

    /// <summary>Resolves an error by its default resolution: deleting the failing elements.</summary>
    public void ResolveFailure(FailureMessageAccessor failure)
    {
        if (!failure.HasResolutions()) throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution.");
        // Revit applies the failure's own default resolution; this stub always deletes whichever
        // failing elements still exist.
        ICollection<ElementId> failing = failure.GetFailingElementIds().Where(id => _document.GetElement(id) is not null).ToList();
        if (failing.Count > 0) _document.Delete(failing);
        _messages.Remove(failure.Message);
    }

    public void ResolveFailures(IList<FailureMessageAccessor> failures)
    {
        foreach (FailureMessageAccessor failure in failures) ResolveFailure(failure);
    }
}
