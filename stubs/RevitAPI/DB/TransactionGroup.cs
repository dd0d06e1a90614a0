// Stand-in for Revit's API (Autodesk.Revit.DB): a group of transactions, kept or undone together.
namespace Autodesk.Revit.DB;

public partial class TransactionGroup : IDisposable
{
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private string _name;

    public TransactionGroup(Document document) : this(document, string.Empty) { }

    public TransactionGroup(Document document, string name)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        _name = name ?? string.Empty;
    }

    internal Document Document { get; }
    public bool IsValidObject => Document.IsValidObject;
    public bool IsFailureHandlingForcedModal { get; set; }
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
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
        Document.BeginGroup(this, _name);
        _status = TransactionStatus.Started;
        return _status;
    }

    /// <summary>
    /// Commit does the same as Assimilate here; Revit instead keeps the group's transactions as
    /// separate undo steps.
    /// </summary>
    public TransactionStatus Commit()
    {
        EnsureStarted();
        Document.MergeFrame(this);
        _status = TransactionStatus.Committed;
        return _status;
    }

    /// <summary>Revit merges the group's transactions into one undo step; the changes stay.</summary>
    public TransactionStatus Assimilate()
    {
        EnsureStarted();
        Document.MergeFrame(this);
        _status = TransactionStatus.Committed;
        return _status;
    }

    public TransactionStatus RollBack()
    {
        EnsureStarted();
        Document.RollBackFrame(this, raiseChanged: true);
        _status = TransactionStatus.RolledBack;
        return _status;
    }

    private void EnsureStarted()
    {
        if (_status != TransactionStatus.Started)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group is not started.");
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started && Document.IsValidObject) RollBack();
    }
}
