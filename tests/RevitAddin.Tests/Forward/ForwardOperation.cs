using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// Runs creator writes the way an apply pass does: inside an observed native operation (an effect
/// audit and its transaction group), which the pass then assimilates or, on terminate, rolls back.
/// </summary>
internal sealed class ForwardOperation : IDisposable
{
    private readonly RevitNativeEffectAudit _audit;
    private readonly TransactionGroup _group;

    private readonly Document _document;

    public ForwardOperation(Document document)
    {
        _document = document;
        _audit = new RevitNativeEffectAudit(document);
        _group = RevitDocumentWriteGuard.NewTransactionGroup(
            document, FennoRaTransactionName.ForApplyPass(1));
        if (_group.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("The apply operation did not start.");
    }

    /// <summary>The operation's group, as the pass holds it.</summary>
    public TransactionGroup Group => _group;

    /// <summary>
    /// Keeps what the operation wrote, as the pass does: the effects are accepted only against a
    /// contract naming the elements the creators reported, each of which must still stand.
    /// </summary>
    public TransactionStatus Keep(Document document, IEnumerable<long> created, IEnumerable<long>? modified = null,
        IEnumerable<long>? deleted = null)
    {
        var added = created.ToHashSet();
        var contract = new RevitNativeEffectContract(
            "forward test pass", added, (modified ?? []).ToHashSet(), (deleted ?? []).ToHashSet(),
            () => added.All(id => document.GetElement(new ElementId(id)) is not null) ? null : "a created element is gone");
        RevitOperationCommit.Complete(document, _group, () => { },
            () => _audit.Validate([contract], out var reason) ? null : reason);
        return _group.GetStatus();
    }

    public void Dispose()
    {
        // A terminate before Keep: the open operation is rolled back and the rollback confirmed,
        // as the pass's rollback scope does.
        if (_group.GetStatus() == TransactionStatus.Started)
            RevitOperationCommit.RollBack(_document, _group);
        _group.Dispose();
        _audit.Dispose();
    }
}
