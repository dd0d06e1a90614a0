// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event after a document opened.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
{
    public DocumentOpenedEventArgs(Document? document, RevitAPIEventStatus status) : base(document, status) { }
}
