// Stand-in for Revit's API (Autodesk.Revit.DB): a project document holding its elements by id,
// with transactions that really undo, and Save/SaveAs to the stand-in's own JSON file.
using System.IO;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB;

public partial class Document
{
    private static int s_nextDocumentId = 1;

    private readonly Dictionary<long, Element> _elements = new();
    private readonly Dictionary<BuiltInCategory, Category> _categories = new();
    private readonly List<ChangeFrame> _frames = new();
    private long _nextElementId = 1000;
    private bool _closed;

    internal Document(Autodesk.Revit.ApplicationServices.Application application, string title, string pathName, string episode)
    {
        Application = application;
        Title = title;
        PathName = pathName;
        Episode = episode;
        DocumentId = s_nextDocumentId++;
    }

    public Autodesk.Revit.ApplicationServices.Application Application { get; }
    public string Title { get; internal set; }
    public string PathName { get; internal set; }
    public bool IsValidObject => !_closed;
    public bool IsModified { get; internal set; }
    /// <summary>
    /// This is fixed false here, as are IsWorkshared, IsDetached, IsLinked and IsReadOnlyFile
    /// below; Revit reports the document's actual state for each of them.
    /// </summary>
    public bool IsReadOnly => false;
    public bool IsFamilyDocument { get; internal set; }
    public bool IsWorkshared => false;
    public bool IsDetached => false;
    public bool IsLinked => false;
    public bool IsModifiable => _frames.Any(f => f.Owner is Transaction);
    public bool IsReadOnlyFile => false;

    /// <summary>The session id of the document (Revit hands this to DocumentClosed).</summary>
    internal int DocumentId { get; }
    /// <summary>The prefix of the element UniqueIds of this document.</summary>
    internal string Episode { get; }
    internal long NextElementId { get => _nextElementId; set => _nextElementId = value; }
    internal IEnumerable<Element> AllElements => _elements.Values;

    public Element? GetElement(ElementId id)
        => id is not null && _elements.TryGetValue(id.Value, out Element? element) ? element : null;

    public Element? GetElement(string uniqueId)
        => string.IsNullOrEmpty(uniqueId) ? null : _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

    internal bool Holds(Element element)
        => _elements.TryGetValue(element.Id.Value, out Element? held) && ReferenceEquals(held, element);

    internal Category CategoryFor(BuiltInCategory category)
    {
        if (!_categories.TryGetValue(category, out Category? found))
            _categories[category] = found = new Category(this, category);
        return found;
    }

    // ---- adding, changing and deleting elements ----
    internal T AddElement<T>(T element, BuiltInCategory category = BuiltInCategory.INVALID) where T : Element
    {
        EnsureModifiable();
        long id = _nextElementId++;
        element.Document = this;
        element.Id = new ElementId(id);
        element.Data["UniqueId"] = $"{Episode}-{id:x8}";
        if (category != BuiltInCategory.INVALID) element.Data["Category"] = (long)category;
        _elements[id] = element;
        _frames[^1].NoteAdded(element);
        return element;
    }

    /// <summary>Puts an element read from a file back under its saved id.</summary>
    internal void Restore(Element element)
    {
        element.Document = this;
        _elements[element.Id.Value] = element;
        if (element.Id.Value >= _nextElementId) _nextElementId = element.Id.Value + 1;
    }

    internal void NoteModified(Element element)
    {
        if (!Holds(element)) return;
        EnsureModifiable();
        _frames[^1].NoteModified(element);
    }

    private void EnsureModifiable()
    {
        if (_closed) throw new Autodesk.Revit.Exceptions.InvalidObjectException("The document is closed.");
        if (!IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                "Attempt to modify the model outside of transaction.");
    }

    public ICollection<ElementId> Delete(ElementId elementId)
    {
        EnsureModifiable();
        if (GetElement(elementId) is null)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
        var deleted = new List<ElementId>();
        DeleteWithDependents(elementId, deleted);
        return deleted;
    }

    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        EnsureModifiable();
        var deleted = new List<ElementId>();
        foreach (ElementId id in elementIds.ToList())
        {
            if (GetElement(id) is null) continue;
            DeleteWithDependents(id, deleted);
        }
        return deleted;
    }

    private void DeleteWithDependents(ElementId id, List<ElementId> deleted)
    {
        if (GetElement(id) is not { } element) return;
        _frames[^1].NoteModified(element);
        _elements.Remove(id.Value);
        _frames[^1].NoteDeleted(element);
        deleted.Add(id);
        foreach (ElementId dependent in element.GetDependentIds().ToList()) DeleteWithDependents(dependent, deleted);
        foreach (Element other in _elements.Values.Where(e => e.DependsOn(id)).ToList()) DeleteWithDependents(other.Id, deleted);
    }

    // ---- transactions ----
    internal void BeginTransaction(Transaction transaction, string name)
    {
        if (_closed) throw new Autodesk.Revit.Exceptions.InvalidObjectException("The document is closed.");
        if (IsModifiable)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
        var frame = new ChangeFrame(transaction, name);
        frame.TransactionNames.Add(name);
        _frames.Add(frame);
    }

    internal void BeginSubTransaction(SubTransaction subTransaction)
    {
        if (!IsModifiable)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
        _frames.Add(new ChangeFrame(subTransaction, string.Empty));
    }

    internal void BeginGroup(TransactionGroup group, string name)
    {
        if (_closed) throw new Autodesk.Revit.Exceptions.InvalidObjectException("The document is closed.");
        if (IsModifiable)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot start inside a transaction.");
        _frames.Add(new ChangeFrame(group, name));
    }

    private ChangeFrame PopFrame(object owner)
    {
        if (_frames.Count == 0 || !ReferenceEquals(_frames[^1].Owner, owner))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only the innermost open transaction can be ended.");
        ChangeFrame frame = _frames[^1];
        _frames.RemoveAt(_frames.Count - 1);
        return frame;
    }

    /// <summary>Ends a sub-transaction or group keeping its changes in the enclosing one.</summary>
    internal void MergeFrame(object owner)
    {
        ChangeFrame frame = PopFrame(owner);
        if (_frames.Count > 0) frame.MergeInto(_frames[^1]);
    }

    internal TransactionStatus CommitTransaction(Transaction transaction)
    {
        if (_frames.Count == 0 || !ReferenceEquals(_frames[^1].Owner, transaction))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has open sub-transactions.");
        RegenerateCurtainGrids();
        RegenerateSpatialElements();
        if (!ProcessFailures(transaction))
        {
            RollBackFrame(transaction, raiseChanged: false);
            transaction.Finalize(committed: false);
            return TransactionStatus.RolledBack;
        }
        ChangeFrame frame = PopFrame(transaction);
        transaction.Finalize(committed: true);
        if (_frames.Count > 0) frame.MergeInto(_frames[^1]);
        if (!frame.IsEmpty) IsModified = true;
        Application.RaiseDocumentChanged(new DocumentChangedEventArgs(
            this, frame.AddedIds(), frame.ModifiedIds(), frame.DeletedIds(), new List<string>(frame.TransactionNames),
            UndoOperation.TransactionCommitted));
        return TransactionStatus.Committed;
    }

    internal void RollBackFrame(object owner, bool raiseChanged)
    {
        ChangeFrame frame = PopFrame(owner);
        if (owner is Transaction) _posted.Clear();
        foreach (var (element, snapshot) in frame.Snapshots) element.Data = snapshot;
        foreach (Element element in frame.Added) _elements.Remove(element.Id.Value);
        foreach (Element element in frame.Deleted) _elements[element.Id.Value] = element;
        if (raiseChanged && !frame.IsEmpty)
        {
            Application.RaiseDocumentChanged(new DocumentChangedEventArgs(
                this, frame.DeletedIds(), frame.ModifiedIds(), frame.AddedIds(), new List<string>(frame.TransactionNames),
                UndoOperation.TransactionGroupRolledBack));
        }
    }

    /// <summary>Runs the commit-time failure handling; false when it asks to roll back.</summary>
    private partial bool ProcessFailures(Transaction transaction);

    // ---- saving and closing ----
    public void Save()
    {
        if (string.IsNullOrEmpty(PathName))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved; use SaveAs.");
        EnsureNoOpenTransaction();
        Application.RaiseDocumentSaving(this);
        DocumentFile.Write(this, PathName);
        IsModified = false;
        Application.RaiseDocumentSaved(this);
    }

    public void SaveAs(string filepath) => SaveAs(filepath, null);

    public void SaveAs(string filepath, SaveAsOptions? options)
    {
        if (string.IsNullOrWhiteSpace(filepath)) throw new Autodesk.Revit.Exceptions.ArgumentException("A file path is needed.");
        EnsureNoOpenTransaction();
        // A UNC path stays one, as Revit's PathName keeps it (GetFullPath would fold its leading "//").
        string full = filepath.StartsWith("//", StringComparison.Ordinal) ? filepath : Path.GetFullPath(filepath);
        if (File.Exists(full) && options?.OverwriteExistingFile != true && !string.Equals(full, PathName, StringComparison.Ordinal))
            throw new Autodesk.Revit.Exceptions.FileAccessException($"The file '{full}' already exists.");
        string original = PathName;
        Application.RaiseDocumentSavingAs(this, full);
        DocumentFile.Write(this, full);
        PathName = full;
        Title = Path.GetFileNameWithoutExtension(full);
        IsModified = false;
        Application.RaiseDocumentSavedAs(this, original);
    }

    private void EnsureNoOpenTransaction()
    {
        if (_frames.Count > 0)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has an open transaction.");
    }

    public bool Close() => Close(true);

    public bool Close(bool saveModified)
    {
        // A closed document gives true again here, whereas in Revit any call on a closed document
        // throws; Revit also refuses to close the active document, which is not checked here.
        if (_closed) return true;
        EnsureNoOpenTransaction();
        if (!Application.RaiseDocumentClosing(this)) return false;
        if (saveModified && IsModified && !string.IsNullOrEmpty(PathName)) Save();
        _closed = true;
        Application.Forget(this);
        Application.RaiseDocumentClosed(DocumentId);
        return true;
    }

    public override string ToString() => Title;
}

public partial class Document
{
    /// <summary>Makes the elements a new document starts with, outside undo and events.</summary>
    internal void Seed(Action<Document> build)
    {
        var frame = new ChangeFrame(new Transaction(this, "Seed"), "Seed");
        _frames.Add(frame);
        try
        {
            build(this);
        }
        finally
        {
            _frames.Remove(frame);
        }
    }
}
