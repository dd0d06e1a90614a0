// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event after a document closed.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentClosedEventArgs : RevitAPIEventArgs
{
    public DocumentClosedEventArgs(int documentId, RevitAPIEventStatus status)
    {
        DocumentId = documentId;
        Status = status;
    }

    public int DocumentId { get; }
    public RevitAPIEventStatus Status { get; }
}
