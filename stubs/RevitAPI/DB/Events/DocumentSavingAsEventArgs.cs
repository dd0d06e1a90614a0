// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event before SaveAs.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentSavingAsEventArgs : RevitAPIPreDocEventArgs
{
    public DocumentSavingAsEventArgs(Document document, string pathName) : base(document, cancellable: true) => PathName = pathName;
    public string PathName { get; }
}
