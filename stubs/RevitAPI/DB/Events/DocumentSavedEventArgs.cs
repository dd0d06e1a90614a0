// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event after a document saved.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentSavedEventArgs : RevitAPIPostDocEventArgs
{
    public DocumentSavedEventArgs(Document? document, RevitAPIEventStatus status) : base(document, status) { }
}
