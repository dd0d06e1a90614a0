// Stand-in for Revit's API (Autodesk.Revit.DB.Events): after views were printed.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentPrintedEventArgs : RevitAPIPostDocEventArgs
{
    public DocumentPrintedEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
}
