// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event after worksharing is enabled.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentWorksharingEnabledEventArgs : RevitAPIEventArgs
{
    private readonly Document _document;
    public DocumentWorksharingEnabledEventArgs(Document document) => _document = document;
    public Document GetDocument() => _document;
}
