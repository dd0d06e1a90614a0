// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices): the host application as an external application's
// startup sees it; its document events are the session Application's own.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public partial class ControlledApplication
{
    private readonly Application _application;

    /// <summary>
    /// This public constructor, which wraps the session Application, exists only in this stub;
    /// Revit gives ControlledApplication no public constructor and hands it to startup through
    /// UIControlledApplication.
    /// </summary>
    public ControlledApplication(Application application) =>
        _application = application ?? throw new ArgumentNullException(nameof(application));

    public string VersionNumber => _application.VersionNumber;

    public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened
    {
        add => _application.DocumentOpened += value;
        remove => _application.DocumentOpened -= value;
    }

    public event EventHandler<DocumentCreatedEventArgs>? DocumentCreated
    {
        add => _application.DocumentCreated += value;
        remove => _application.DocumentCreated -= value;
    }

    public event EventHandler<DocumentClosingEventArgs>? DocumentClosing
    {
        add => _application.DocumentClosing += value;
        remove => _application.DocumentClosing -= value;
    }

    public event EventHandler<DocumentClosedEventArgs>? DocumentClosed
    {
        add => _application.DocumentClosed += value;
        remove => _application.DocumentClosed -= value;
    }

    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged
    {
        add => _application.DocumentChanged += value;
        remove => _application.DocumentChanged -= value;
    }

    public event EventHandler<DocumentSavedEventArgs>? DocumentSaved
    {
        add => _application.DocumentSaved += value;
        remove => _application.DocumentSaved -= value;
    }

    public event EventHandler<DocumentSavedAsEventArgs>? DocumentSavedAs
    {
        add => _application.DocumentSavedAs += value;
        remove => _application.DocumentSavedAs -= value;
    }

    public event EventHandler<DocumentSynchronizingWithCentralEventArgs>? DocumentSynchronizingWithCentral
    {
        add => _application.DocumentSynchronizingWithCentral += value;
        remove => _application.DocumentSynchronizingWithCentral -= value;
    }
}
