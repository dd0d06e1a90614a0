// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event after a document created.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs
{
    public DocumentCreatedEventArgs(Document? document, RevitAPIEventStatus status) : base(document, status) { }
}
