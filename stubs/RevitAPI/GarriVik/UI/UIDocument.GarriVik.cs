// Stand-in for Revit's API (Autodesk.Revit.UI): the active view of a UI document and its open view windows.
// Activating a view opens it and raises ViewActivated on the session, as the host does.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public partial class UIDocument
{
    private readonly List<UIView> _openViews = new();

    public View? ActiveView
    {
        get => Document.ActiveView;
        set
        {
            if (value == null || value.Document != Document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view does not belong to this document.");
            var previous = Document.ActiveView;
            Document.ActiveView = value;
            if (_openViews.All(v => v.ViewId != value.Id)) _openViews.Add(new UIView(value.Id));
            Application?.RaiseViewActivated(new ViewActivatedEventArgs(Document, previous, value));
        }
    }

    public IList<UIView> GetOpenUIViews()
    {
        var active = Document.ActiveView;
        if (active != null && _openViews.All(v => v.ViewId != active.Id)) _openViews.Add(new UIView(active.Id));
        _openViews.RemoveAll(v => Document.GetElement(v.ViewId) == null);
        return _openViews.ToList();
    }
}
