// Stand-in for Revit's API (Autodesk.Revit.DB.Events): an event before something happens to a document.
namespace Autodesk.Revit.DB.Events;

public partial class RevitAPIPreDocEventArgs : RevitAPIEventArgs
{
    public RevitAPIPreDocEventArgs(Document document, bool cancellable) : base(cancellable) => Document = document;
    public Document Document { get; }
}
