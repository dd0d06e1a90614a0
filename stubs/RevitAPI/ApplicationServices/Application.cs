// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices): the host application: its version,
// its open documents, and the document events, raised by the stand-in's document model.
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public partial class Application
{
    private readonly List<Document> _documents = new();
    private int _untitled;

    public Application() { }

    public string VersionNumber => "2025";
    public string SubVersionNumber => "2025.4";
    public string VersionName => "Autodesk Revit 2025";
    public string VersionBuild => "25.4.0.0";
    public string Username => Environment.UserName;
    public bool IsValidObject => true;

    public DocumentSet Documents => new(_documents);

    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
    public event EventHandler<DocumentOpeningEventArgs>? DocumentOpening;
    public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
    public event EventHandler<DocumentCreatedEventArgs>? DocumentCreated;
    public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
    public event EventHandler<DocumentClosedEventArgs>? DocumentClosed;
    public event EventHandler<DocumentSavingEventArgs>? DocumentSaving;
    public event EventHandler<DocumentSavedEventArgs>? DocumentSaved;
    public event EventHandler<DocumentSavingAsEventArgs>? DocumentSavingAs;
    public event EventHandler<DocumentSavedAsEventArgs>? DocumentSavedAs;
    public event EventHandler<DocumentWorksharingEnabledEventArgs>? DocumentWorksharingEnabled;
    public event EventHandler<DocumentSynchronizingWithCentralEventArgs>? DocumentSynchronizingWithCentral;

    /// <summary>A new project document with one level ("Level 1" at elevation 0).</summary>
    public Document NewProjectDocument(UnitSystem unitSystem)
    {
        var document = new Document(this, $"Project{++_untitled}", string.Empty, Guid.NewGuid().ToString("D"));
        document.Seed(SeedProject);
        _documents.Add(document);
        Raise(DocumentCreated, new DocumentCreatedEventArgs(document, RevitAPIEventStatus.Succeeded));
        return document;
    }

    /// <summary>A new project from a template: a document file of this stand-in, or the plain project when there is none.</summary>
    public Document NewProjectDocument(string templateFileName)
    {
        if (string.IsNullOrEmpty(templateFileName) || !File.Exists(templateFileName)) return NewProjectDocument(UnitSystem.Metric);
        Document document = DocumentFile.Read(this, templateFileName);
        document.PathName = string.Empty;
        document.Title = $"Project{++_untitled}";
        _documents.Add(document);
        Raise(DocumentCreated, new DocumentCreatedEventArgs(document, RevitAPIEventStatus.Succeeded));
        return document;
    }

    public Document OpenDocumentFile(string modelPathName)
    {
        if (string.IsNullOrWhiteSpace(modelPathName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A file path is needed.");
        string full = Path.GetFullPath(modelPathName);
        if (_documents.FirstOrDefault(d => string.Equals(d.PathName, full, StringComparison.Ordinal)) is { } open) return open;
        if (!File.Exists(full)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The file '{full}' does not exist.");
        var opening = new DocumentOpeningEventArgs(full);
        Raise(DocumentOpening, opening);
        if (opening.IsCancelled()) throw new Autodesk.Revit.Exceptions.OperationCanceledException("Opening was cancelled.");
        Document document = DocumentFile.Read(this, full);
        _documents.Add(document);
        Raise(DocumentOpened, new DocumentOpenedEventArgs(document, RevitAPIEventStatus.Succeeded));
        return document;
    }

    /// <summary>What a new project holds, as Revit's default template: one level with its plan, phases,
    /// project information and site, a few materials, basic host types, view types, a door and window family and a linear dimension type.</summary>
    private static void SeedProject(Document document) => ProjectSeed.Fill(document);

    private readonly List<Autodesk.Revit.UI.UIApplication> _sessions = new();

    internal void WatchClose(Autodesk.Revit.UI.UIApplication session)
    {
        if (!_sessions.Contains(session)) _sessions.Add(session);
    }

    public event EventHandler<FailuresProcessingEventArgs>? FailuresProcessing;

    /// <summary>The shortest curve Revit accepts (feet).</summary>
    public double ShortCurveTolerance => Line.ShortCurveTolerance;

    internal FailureProcessingResult RaiseFailuresProcessing(FailuresAccessor accessor)
    {
        var args = new FailuresProcessingEventArgs(accessor);
        Raise(FailuresProcessing, args);
        return args.GetProcessingResult();
    }

    /// <summary>A warning left at commit: Revit shows it to the user; the host writes it to its error output.</summary>
    internal void ReportWarning(Document document, FailureMessage warning)
        => Console.Error.WriteLine($"[RevitAPI] warning in '{document.Title}': {warning.Description} ({string.Join(", ", warning.Failing)})");

    /// <summary>Opens a document the model made itself (a family opened for editing).</summary>
    internal void Adopt(Document document) => _documents.Add(document);

    /// <summary>A new family document from a family template: the template is a family file of this stand-in.</summary>
    public Document NewFamilyDocument(string templateFileName)
    {
        if (string.IsNullOrEmpty(templateFileName) || !File.Exists(templateFileName))
            throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The family template '{templateFileName}' does not exist.");
        Document document = DocumentFile.Read(this, templateFileName);
        if (!document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException($"'{templateFileName}' is not a family template.");
        document.PathName = string.Empty;
        document.Title = $"Family{++_untitled}";
        _documents.Add(document);
        Raise(DocumentCreated, new DocumentCreatedEventArgs(document, RevitAPIEventStatus.Succeeded));
        return document;
    }

    internal void Forget(Document document)
    {
        _documents.Remove(document);
        foreach (var session in _sessions) session.OnDocumentClosed(document);
    }

    internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => Raise(DocumentChanged, args);

    internal void RaiseDocumentSaving(Document document)
    {
        var args = new DocumentSavingEventArgs(document);
        Raise(DocumentSaving, args);
        if (args.IsCancelled()) throw new Autodesk.Revit.Exceptions.OperationCanceledException("Saving was cancelled.");
    }

    internal void RaiseDocumentSaved(Document document)
        => Raise(DocumentSaved, new DocumentSavedEventArgs(document, RevitAPIEventStatus.Succeeded));

    internal void RaiseDocumentSavingAs(Document document, string path)
    {
        var args = new DocumentSavingAsEventArgs(document, path);
        Raise(DocumentSavingAs, args);
        if (args.IsCancelled()) throw new Autodesk.Revit.Exceptions.OperationCanceledException("Saving was cancelled.");
    }

    internal void RaiseDocumentSavedAs(Document document, string originalPath)
        => Raise(DocumentSavedAs, new DocumentSavedAsEventArgs(document, originalPath, RevitAPIEventStatus.Succeeded));

    internal bool RaiseDocumentClosing(Document document)
    {
        var args = new DocumentClosingEventArgs(document, document.DocumentId);
        Raise(DocumentClosing, args);
        return !args.IsCancelled();
    }

    internal void RaiseDocumentClosed(int documentId)
        => Raise(DocumentClosed, new DocumentClosedEventArgs(documentId, RevitAPIEventStatus.Succeeded));

    /// <summary>Calls each handler; like Revit, a handler's exception is reported and does not stop the host.</summary>
    private void Raise<T>(EventHandler<T>? handlers, T args) where T : EventArgs
    {
        if (handlers is null) return;
        foreach (EventHandler<T> handler in handlers.GetInvocationList().Cast<EventHandler<T>>())
        {
            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[RevitAPI] A {typeof(T).Name} handler failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
