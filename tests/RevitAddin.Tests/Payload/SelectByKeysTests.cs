/*
 * Each test starts a payload session with a fresh App, builds a document whose three levels are
 * recorded in the ledger under design keys, publishes that document as the session document, then
 * asks the select applier to select a list of keys. The request is only queued. HostGoesIdle runs
 * the pending external events so the selection is applied on the host's turn. After that the test
 * checks the counts passed to SelectionReported and the active UI document's selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>The page's select request marks the elements its keys name in the session's document.</summary>
[Collection(nameof(PayloadSession))]
public class SelectByKeysTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per fact, so each test gets its own session and App.
    /// </summary>
    private readonly PayloadSession _session = new();
    private readonly App _app = new();

    public SelectByKeysTests() => _session.Start(_app);

    public void Dispose()
    {
        // The App is stopped before its session is disposed, the reverse of the order in which the
        // constructor started them.
        _app.Stop();
        _session.Dispose();
    }

    private (Document Document, Dictionary<string, ElementId> Keys) DocumentWithLevels()
    {
        // Levels at elevations 0, 10 and 20 are created in one committed transaction and keyed
        // level-1, level-2 and level-3.
        var document = _session.NewDocument();
        var keys = new Dictionary<string, ElementId>();
        using (var transaction = new Transaction(document, "levels"))
        {
            transaction.Start();
            foreach (var (key, elevation) in new[] { ("level-1", 0.0), ("level-2", 10.0), ("level-3", 20.0) })
                keys[key] = Level.Create(document, elevation).Id;
            transaction.Commit();
        }
        // The session's ledger records the elements by their design keys, as the forward apply does.
        foreach (var (key, id) in keys) App.Ledger.RecordCreated(id.Value, key);
        return (document, keys);
    }

    /// <summary>
    /// Runs the pending external events against the session's UI; an exception a handler reports is
    /// rethrown as a test failure tagged with the event name, so a failing apply cannot pass
    /// silently.
    /// </summary>
    private void HostGoesIdle() => ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}"));

    [Fact]
    public void The_keys_that_name_elements_become_the_selection_and_are_shown_and_the_rest_are_counted()
    {
        var (document, keys) = DocumentWithLevels();
        using (var deleting = new Transaction(document, "delete level-2"))
        {
            // A key whose element is gone names nothing.
            deleting.Start();
            // The ledger still maps level-2 to this id, so its key survives while its element does
            // not.
            document.Delete(keys["level-2"]);
            deleting.Commit();
        }
        App.PublishSessionDocument(document);
        (int Resolved, int Unresolved)? reported = null;
        App.SelectByKeysApplier!.SelectionReported = (resolved, unresolved) => reported = (resolved, unresolved);

        // Of the four keys, level-3 and level-1 resolve, while level-2 names a deleted element and
        // wall-never-made was never recorded, so the expected report is (2, 2).
        App.SelectByKeysApplier.RequestSelect(["level-3", "level-1", "level-2", "wall-never-made"]);
        Assert.Null(reported); // applied on Revit's turn, not on the caller's
        HostGoesIdle();

        Assert.Equal((2, 2), reported);
        var selected = _session.Ui.ActiveUIDocument!.Selection.GetElementIds();
        // Both sides are ordered by id value, so neither the order of the request nor the order of
        // the selection set matters.
        Assert.Equal(new[] { keys["level-3"], keys["level-1"] }.OrderBy(i => i.Value), selected.OrderBy(i => i.Value));
    }

    [Fact]
    public void A_request_while_another_document_is_active_selects_nothing()
    {
        var (document, keys) = DocumentWithLevels();
        App.PublishSessionDocument(document);
        // The test expects this new document to end up as the active UI document, unlike the
        // published one.
        var other = _session.NewDocument();
        (int Resolved, int Unresolved)? reported = null;
        App.SelectByKeysApplier!.SelectionReported = (resolved, unresolved) => reported = (resolved, unresolved);

        App.SelectByKeysApplier.RequestSelect(["level-1"]);
        HostGoesIdle();

        // level-1 exists in the published document, yet it counts as unresolved and nothing is
        // selected, because a different document is active.
        Assert.Equal((0, 1), reported);
        Assert.Empty(_session.Ui.ActiveUIDocument!.Selection.GetElementIds());
        Assert.Same(other, _session.Ui.ActiveUIDocument.Document);
    }
}
