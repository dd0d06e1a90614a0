// Stand-in for Revit's API (Autodesk.Revit.UI.Events): a view became the active one.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events;

public partial class ViewActivatedEventArgs : EventArgs
{
    public ViewActivatedEventArgs(Document document, View? previousActiveView, View currentActiveView)
    {
        Document = document;
        PreviousActiveView = previousActiveView;
        CurrentActiveView = currentActiveView;
    }

    public Document Document { get; }

    public View? PreviousActiveView { get; }

    public View CurrentActiveView { get; }
}
