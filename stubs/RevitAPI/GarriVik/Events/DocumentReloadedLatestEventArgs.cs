// Stand-in for Revit's API (Autodesk.Revit.DB.Events): after reloading the latest from central.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentReloadedLatestEventArgs : RevitAPIPostDocEventArgs
{
    public DocumentReloadedLatestEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
}
