// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event before a sync with central.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentSynchronizingWithCentralEventArgs : RevitAPIPreDocEventArgs
{
    public DocumentSynchronizingWithCentralEventArgs(Document document, string location, string comments) : base(document, cancellable: true)
    {
        Location = location;
        Comments = comments;
    }

    public string Location { get; }
    public string Comments { get; }
}
