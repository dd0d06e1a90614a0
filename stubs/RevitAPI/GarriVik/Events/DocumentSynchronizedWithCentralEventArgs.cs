// Stand-in for Revit's API (Autodesk.Revit.DB.Events): after a synchronize with central.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs
{
    public DocumentSynchronizedWithCentralEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
}
