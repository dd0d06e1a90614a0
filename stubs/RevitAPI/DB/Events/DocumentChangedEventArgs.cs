// Stand-in for Revit's API (Autodesk.Revit.DB.Events): DocumentChanged's arguments: the ids a
// committed transaction added, modified and deleted.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentChangedEventArgs : RevitAPIEventArgs
{
    private readonly Document _document;
    private readonly ICollection<ElementId> _added;
    private readonly ICollection<ElementId> _modified;
    private readonly ICollection<ElementId> _deleted;
    private readonly IList<string> _names;

    /// <summary>
    /// Any caller can build these arguments through this public constructor; Revit's
    /// DocumentChangedEventArgs has no public constructor, and only Revit raises the event.
    /// </summary>
    public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified,
        ICollection<ElementId> deleted, IList<string> transactionNames, UndoOperation operation)
    {
        _document = document;
        _added = added;
        _modified = modified;
        _deleted = deleted;
        _names = transactionNames;
        Operation = operation;
    }

    public UndoOperation Operation { get; }
    public Document GetDocument() => _document;
    public ICollection<ElementId> GetAddedElementIds() => new List<ElementId>(_added);
    public ICollection<ElementId> GetModifiedElementIds() => new List<ElementId>(_modified);
    public ICollection<ElementId> GetDeletedElementIds() => new List<ElementId>(_deleted);
    public IList<string> GetTransactionNames() => new List<string>(_names);
}
