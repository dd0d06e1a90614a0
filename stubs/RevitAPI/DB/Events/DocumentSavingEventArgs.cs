// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event before Save.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentSavingEventArgs : RevitAPIPreDocEventArgs
{
    public DocumentSavingEventArgs(Document document) : base(document, cancellable: true) { }
}
