// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event after SaveAs.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentSavedAsEventArgs : RevitAPIPostDocEventArgs
{
    public DocumentSavedAsEventArgs(Document? document, string originalPath, RevitAPIEventStatus status) : base(document, status)
        => OriginalPath = originalPath;

    public string OriginalPath { get; }
}
