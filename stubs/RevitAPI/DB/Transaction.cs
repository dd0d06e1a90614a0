// Stand-in for Revit's API (Autodesk.Revit.DB): a transaction; Commit keeps the changes and
// raises DocumentChanged, RollBack undoes them.
namespace Autodesk.Revit.DB;

public partial class Transaction : IDisposable
{
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private string _name;

    public Transaction(Document document) : this(document, string.Empty) { }

    public Transaction(Document document, string name)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        _name = name ?? string.Empty;
    }

    internal Document Document { get; }
    public bool IsValidObject => Document.IsValidObject;

    public string GetName() => _name;
    public void SetName(string name) => _name = name;
    public TransactionStatus GetStatus() => _status;
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public TransactionStatus Start(string name)
    {
        _name = name;
        return Start();
    }

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
        if (string.IsNullOrWhiteSpace(_name))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A transaction needs a name.");
        Document.BeginTransaction(this, _name);
        _status = TransactionStatus.Started;
        return _status;
    }

    public TransactionStatus Commit()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction is not started.");
        _status = Document.CommitTransaction(this);
        return _status;
    }

    public TransactionStatus RollBack()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction is not started.");
        Document.RollBackFrame(this, raiseChanged: false);
        _status = TransactionStatus.RolledBack;
        Finalize(committed: false);
        return _status;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started && Document.IsValidObject) RollBack();
    }
}

public partial class Transaction
{
    private FailureHandlingOptions _failureOptions = new();

    public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions.Copy();

    public TransactionStatus Commit(FailureHandlingOptions options)
    {
        SetFailureHandlingOptions(options);
        return Commit();
    }

    public TransactionStatus RollBack(FailureHandlingOptions options)
    {
        SetFailureHandlingOptions(options);
        return RollBack();
    }
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options.Copy();

    internal void Finalize(bool committed)
    {
        if (_failureOptions.Finalizer is not { } finalizer) return;
        if (committed) finalizer.OnCommitted(Document, GetName()); else finalizer.OnRolledBack(Document, GetName());
    }
}
