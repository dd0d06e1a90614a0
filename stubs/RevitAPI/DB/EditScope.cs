// Stand-in for Revit's API (Autodesk.Revit.DB): an edit mode whose transactions are kept or undone together.
namespace Autodesk.Revit.DB;

public abstract partial class EditScope : IDisposable
{
    private TransactionGroup? _group;

    protected EditScope(Document document, string transactionName)
    {
        Document = document;
        Name = transactionName;
    }

    internal Document Document { get; }
    internal string Name { get; }
    public bool IsActive => _group?.GetStatus() == TransactionStatus.Started;
    public bool IsPermitted => !Document.IsModifiable;

    protected void BeginScope()
    {
        if (IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope is already active.");
        _group = new TransactionGroup(Document, Name);
        _group.Start();
    }

    /// <summary>
    /// The failures preprocessor is ignored here, while Revit hands it the failures raised during
    /// the commit.
    /// </summary>
    public virtual TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor) => CommitScope();

    private protected TransactionStatus CommitScope()
    {
        if (!IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope is not active.");
        return _group!.Assimilate();
    }

    public void Cancel()
    {
        if (IsActive) _group!.RollBack();
    }

    public void Dispose() => Cancel();
}
