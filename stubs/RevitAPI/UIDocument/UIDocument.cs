// Stand-in for Revit's API (Autodesk.Revit.UI): a document as the user interface shows it, with its selection.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIDocument
{
    public UIDocument(Document document)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        Selection = Document.UISelection;
    }

    public Document Document { get; }
    public UIApplication? Application { get; internal set; }
    public Autodesk.Revit.UI.Selection.Selection Selection { get; }
    public bool IsValidObject => Document.IsValidObject;

    /// <summary>Redraws the active view; the stand-in has no screen, so it counts the redraws.</summary>
    public void RefreshActiveView() => Document.Redraws++;

    public void UpdateAllOpenViews() => Document.Redraws++;

    /// <summary>The view shown; setting it opens the view's window when needed and makes it active.</summary>
    public View? ActiveView
    {
        get => Document.ActiveView;
        set
        {
            if (value is null || value.Document != Document || value.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be made active.");
            View? previous = Document.ActiveView;
            if (!Document.OpenViewIds.Contains(value.Id)) Document.OpenViewIds.Add(value.Id);
            Document.ActiveViewId = value.Id;
            // The host tells its subscribers (UIApplication and UIControlledApplication) that another view became active.
            if (!Equals(previous?.Id, value.Id)) Application?.RaiseViewActivated(new Autodesk.Revit.UI.Events.ViewActivatedEventArgs(Document, previous, value));
        }
    }

    public IList<UIView> GetOpenUIViews()
    {
        if (Document.OpenViewIds.Count == 0 && Document.ActiveView is { } first) Document.OpenViewIds.Add(first.Id);
        return Document.OpenViewIds.Where(id => Document.GetElement(id) is View).Select(id => new UIView(Document, id)).ToList();
    }

    /// <summary>Shows the elements: the stand-in records them as the ones last shown.</summary>
    public void ShowElements(ICollection<ElementId> elementIds) => Document.ShownElementIds = elementIds.ToList();
    public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });
    public void ShowElements(Element element) => ShowElements(element.Id);
}
