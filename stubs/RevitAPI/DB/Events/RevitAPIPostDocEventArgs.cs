// Stand-in for Revit's API (Autodesk.Revit.DB.Events): an event after something happened to a document.
namespace Autodesk.Revit.DB.Events;

public partial class RevitAPIPostDocEventArgs : RevitAPIEventArgs
{
    public RevitAPIPostDocEventArgs(Document? document, RevitAPIEventStatus status) : base(false)
    {
        Document = document;
        Status = status;
    }

    public Document? Document { get; }
    public RevitAPIEventStatus Status { get; }
}
