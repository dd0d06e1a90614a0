/*
 * Reads a saved project's Length, Area and Volume format options into a capture keyed by the
 * document's save-invariant key, and hands captures to a publication lifecycle that posts them
 * through the service client. A DocumentChanged event on the active document sets a request flag
 * and raises the bound external event. Revit then calls Execute, which clears the flag, captures
 * the active document, and requests publication unless the document's binding refuses sync. Bind
 * must supply the external event before changes can trigger a capture, and Subscribe wires up the
 * event source.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>Reads a saved document's Length, Area and Volume formatting into
/// a capture keyed by the document's save-invariant key.</summary>
public static class RevitProjectUnitsReader
{
    public static ProjectUnitsCapture Capture(Document document, ILogger log)
    {
        // Null and family documents yield an empty capture rather than an error, since they have
        // no project units to publish.
        if (document is null || document.IsFamilyDocument)
        {
            return ProjectUnitsCapture.Empty();
        }

        // A null key means the document has no save identity, so there is nothing to key the
        // capture by and it is also reported empty.
        var documentId = RevitDocumentKeys.SaveInvariantKeyFor(document, log);
        if (documentId is null)
        {
            return ProjectUnitsCapture.Empty();
        }

        // Any read exception becomes a Failure capture carrying its message, so the lifecycle can
        // surface a read error instead of the exception escaping into the Revit call.
        try
        {
            return ProjectUnitsCapture.Success(documentId, Read(document));
        }
        catch (Exception exception)
        {
            log.Error(
                exception,
                "[project-units] could not read Project Units for {DocumentId}",
                documentId);
            return ProjectUnitsCapture.Failure(documentId, exception.Message);
        }
    }

    /// <summary>True only for a strict whole-unit inch Length format. That is
    /// the sole true base→display ratio Revit's clipped native numeral can
    /// certify, so inheritance and flush-SectionBox interpretation use this
    /// narrower predicate rather than the wider display-format mapping.</summary>
    public static bool MintsInInches(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only the Length unit type id decides this; Area and Volume formatting and accuracy are
        // ignored.
        return RevitProjectUnitMapping.MintsInInches(
            document.GetUnits().GetFormatOptions(SpecTypeId.Length)
                .GetUnitTypeId().TypeId);
    }

    public static ProjectUnitsProfile Read(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var units = document.GetUnits();
        return new()
        {
            Length = Read(units, SpecTypeId.Length, RevitProjectUnitMapping.MapLength),
            Area = Read(units, SpecTypeId.Area, RevitProjectUnitMapping.MapArea),
            Volume = Read(units, SpecTypeId.Volume, RevitProjectUnitMapping.MapVolume),
        };
    }

    private static ProjectFormat Read(
        Units units,
        ForgeTypeId spec,
        Func<string, double, ProjectFormat> map)
    {
        // Each spec contributes its unit type id string and its display accuracy; the mapping
        // function turns that pair into a ProjectFormat.
        var options = units.GetFormatOptions(spec);
        return map(options.GetUnitTypeId().TypeId, options.Accuracy);
    }
}

/// <summary>Publishes `ProjectUnitsProfile` captures. Revit's read runs on
/// the main thread through an external event raised when the active
/// document changes.</summary>
public sealed class RevitProjectUnitsPublisher : IExternalEventHandler, IDisposable
{
    private readonly ProjectUnitsPublisherLifecycle _lifecycle;
    private readonly Func<Document?> _activeDocument;
    private readonly ILogger _log;
    private ExternalEvent? _event;
    /// <summary>
    /// Collapses a burst of document changes into one pending external event: set when the event is
    /// raised, cleared when Execute starts.
    /// </summary>
    private volatile bool _captureRequested;

    public string? CurrentDocumentId => _lifecycle.CurrentDocumentId;

    public string? CurrentReadError => _lifecycle.CurrentReadError;

    public string? CurrentRefusal => _lifecycle.CurrentRefusal;

    public string? RefusalForSession(string sessionId) =>
        _lifecycle.RefusalForSession(sessionId);

    public Action<string, string, string>? OnRefused
    {
        get => _lifecycle.OnRefused;
        set => _lifecycle.OnRefused = value;
    }

    public Action<string, string, string>? OnReadFailed
    {
        get => _lifecycle.OnReadFailed;
        set => _lifecycle.OnReadFailed = value;
    }

    public Action<string, string>? OnPublished
    {
        get => _lifecycle.OnPublished;
        set => _lifecycle.OnPublished = value;
    }

    public bool HasCurrentReadError(string sessionId, string documentId, string detail) =>
        _lifecycle.HasCurrentReadError(sessionId, documentId, detail);

    public bool IsCurrentHealthy(string sessionId, string documentId) =>
        _lifecycle.IsCurrentHealthy(sessionId, documentId);

    public RevitProjectUnitsPublisher(
        Func<ServiceClient?> serviceClient,
        Func<Document?> activeDocument,
        ILogger log)
    {
        ArgumentNullException.ThrowIfNull(serviceClient);
        _activeDocument = activeDocument ?? throw new ArgumentNullException(nameof(activeDocument));
        ArgumentNullException.ThrowIfNull(log);
        _log = log;
        // The post delegate resolves the service client on each call, so a client created after
        // construction is used; a missing client throws inside the delegate, and the lifecycle
        // then passes that exception to the error handler below.
        _lifecycle = new ProjectUnitsPublisherLifecycle(
            async (sessionId, sessionToken, context, observationId, cancellationToken) =>
            {
                var client = serviceClient() ??
                    throw new InvalidOperationException(
                        "Project Units publication has no service client.");
                await client.PostRevitProjectContextAsync(
                        sessionId,
                        sessionToken,
                        context,
                        observationId,
                        cancellationToken)
                    .ConfigureAwait(false);
            },
            ex =>
            {
                log.Error(ex, "[project-units] publication failed; retrying latest observation");
            });
    }

    /// <summary>
    /// Until this is called, a change sets the request flag without raising anything, and later
    /// changes return early until Execute clears the flag.
    /// </summary>
    public void Bind(ExternalEvent externalEvent) => _event = externalEvent;

    /// <summary>Watch document changes so the active document's units are
    /// captured again.</summary>
    public void Subscribe(IRevitEvents events)
    {
        ArgumentNullException.ThrowIfNull(events);
        events.DocumentChanged += OnDocumentChanged;
    }

    /// <summary>Stage the current capture for the next native-event turn.</summary>
    public void Capture(Document document) =>
        _lifecycle.Capture(RevitProjectUnitsReader.Capture(document, _log));

    /// <summary>Await one acknowledged publication for exactly a session id
    /// and per-start capability token.</summary>
    public Task<ProjectContext?> PublishForSessionAsync(
        string sessionId,
        string sessionToken,
        CancellationToken cancellationToken = default) =>
        _lifecycle.PublishForSessionAsync(sessionId, sessionToken, cancellationToken);

    public void Execute(UIApplication app)
    {
        // Cleared before the capture so that document changes made during this run can request
        // another run.
        _captureRequested = false;
        var document = _activeDocument();
        Capture(document);
        // The capture is staged even when sync is refused; only the publication request is
        // skipped.
        if (ProjectBinding.ReadDocumentBinding(document).RefusesSync)
        {
            return;
        }
        _lifecycle.RequestPublication();
    }

    public string GetName() => "FennoRa Project Units observer";

    public void Dispose() => _lifecycle.Dispose();

    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs args)
    {
        // A request is already pending, and the next Execute reads the latest state anyway.
        if (_captureRequested)
        {
            return;
        }

        // Only changes to the active document request a capture.
        if (!RevitDocumentKeys.IsSameDocument(args.GetDocument(), _activeDocument(), _log))
        {
            return;
        }

        // The flag is set before Raise, so a second change arriving before Execute sees it and
        // does not raise the event again.
        _captureRequested = true;
        _event?.Raise();
    }
}
