// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event before a document closes.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentClosingEventArgs : RevitAPIPreDocEventArgs
{
    public DocumentClosingEventArgs(Document document, int documentId) : base(document, cancellable: true) => DocumentId = documentId;
    public int DocumentId { get; }
}
