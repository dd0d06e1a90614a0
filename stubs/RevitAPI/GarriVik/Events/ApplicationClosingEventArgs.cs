// Stand-in for Revit's API (Autodesk.Revit.UI.Events): the host is about to close.
namespace Autodesk.Revit.UI.Events;

public partial class ApplicationClosingEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
{
    public ApplicationClosingEventArgs() : base(false) { }
}
