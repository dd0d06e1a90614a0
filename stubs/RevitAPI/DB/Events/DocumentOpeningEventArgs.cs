// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of the event before a file opens.
namespace Autodesk.Revit.DB.Events;

public partial class DocumentOpeningEventArgs : RevitAPIEventArgs
{
    public DocumentOpeningEventArgs(string pathName) : base(cancellable: true) => PathName = pathName;
    public string PathName { get; }
}
