// Stand-in for Revit's API (Autodesk.Revit.UI): the running host session: the application and the
// active document (the host activates documents through OpenAndActivateDocument/ActivateDocument).
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public partial class UIApplication
{
    public UIApplication(Application application) => Application = application ?? throw new ArgumentNullException(nameof(application));

    public Application Application { get; }

    public UIDocument? ActiveUIDocument { get; private set; }

    public bool IsValidObject => true;

    public UIDocument OpenAndActivateDocument(string fileName)
    {
        Document document = Application.OpenDocumentFile(fileName);
        return ActivateDocument(document);
    }

    /// <summary>Stand-in only: the host makes an open document the active one (as a click on its window does).</summary>
    public UIDocument ActivateDocument(Document document)
    {
        if (ActiveUIDocument?.Document == document) return ActiveUIDocument;
        ActiveUIDocument = new UIDocument(document) { Application = this };
        document.Application.WatchClose(this);
        return ActiveUIDocument;
    }

    internal void OnDocumentClosed(Document document)
    {
        if (ActiveUIDocument?.Document != document) return;
        Document? next = Application.Documents.FirstOrDefault();
        ActiveUIDocument = next is null ? null : new UIDocument(next) { Application = this };
    }
}
