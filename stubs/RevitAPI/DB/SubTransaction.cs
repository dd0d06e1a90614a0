// Stand-in for Revit's API (Autodesk.Revit.DB): a part of an open transaction that can be undone alone.
namespace Autodesk.Revit.DB;

public partial class SubTransaction : IDisposable
{
    private TransactionStatus _status = TransactionStatus.Uninitialized;

    public SubTransaction(Document document) => Document = document ?? throw new ArgumentNullException(nameof(document));

    internal Document Document { get; }
    public bool IsValidObject => Document.IsValidObject;
    public TransactionStatus GetStatus() => _status;
    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already been started.");
        Document.BeginSubTransaction(this);
        _status = TransactionStatus.Started;
        return _status;
    }

    public TransactionStatus Commit()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not started.");
        Document.MergeFrame(this);
        _status = TransactionStatus.Committed;
        return _status;
    }

    public TransactionStatus RollBack()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not started.");
        Document.RollBackFrame(this, raiseChanged: false);
        _status = TransactionStatus.RolledBack;
        return _status;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started && Document.IsValidObject) RollBack();
    }
}
