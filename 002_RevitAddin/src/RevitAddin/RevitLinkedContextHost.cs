/*
 * Connects the platform-neutral linked context refresher to Revit's external events and document
 * events. Start builds one export queue shared by two handlers: the export event drains that queue
 * on Revit's API context, and the refresh event runs the refresher's compare passes.
 * RevitLinkedContextHost turns each question the refresher asks about a host document into a Revit
 * call and creates a fresh exporter per request. RevitLinkElementChanges decides from a
 * DocumentChanged event whether link instances or link types were added, changed or deleted by
 * someone other than the add-in's own transactions. Bind and the refresh event's field must be set
 * before any raise, or exports throw and refresh raises are only logged.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;
using Serilog.Events;

namespace RevitAddin;

/// <summary>
/// Runs queued linked model exports on the host API context, one external
/// event drain at a time.
/// </summary>
internal sealed class RevitLinkedContextExportEvent : IExternalEventHandler, ILinkedContextExportRunner
{
    /// <summary>
    /// The same queue instance is also handed to the refresher in Start, so both handlers share its
    /// state.
    /// </summary>
    private readonly LinkedContextExportQueue _queue;
    private ExternalEvent _event;

    public RevitLinkedContextExportEvent(LinkedContextExportQueue queue)
    {
        _queue = queue;
    }

    /// <summary>
    /// Must run before the first RunAsync; until then Raise throws InvalidOperationException.
    /// </summary>
    internal void Bind(ExternalEvent externalEvent) => _event = externalEvent;

    public string GetName() => "Lanlafen AI linked model export";

    /// <summary>
    /// Only enqueues the work under the host key; the queue decides when to call Raise, and the
    /// export runs later on the API context when Revit calls Execute.
    /// </summary>
    public Task<LinkExport> RunAsync(string hostKey, Func<LinkExport> export, CancellationToken cancellationToken)
        => _queue.Enqueue(hostKey, export, Raise, cancellationToken);

    /// <summary>
    /// Revit calls this on its API context after an accepted raise, so every queued export runs
    /// there.
    /// </summary>
    public void Execute(UIApplication app) => _queue.Drain();

    private bool Raise()
    {
        ExternalEventRequest request =
            (_event ?? throw new InvalidOperationException("The linked model export event is not bound.")).Raise();
        // Accepted and Pending both mean Revit will call Execute; any other result, such as Denied
        // or TimedOut, returns false so the queue knows no drain is coming.
        if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
        {
            return false;
        }

        // Nudged only after Revit has taken the raise.
        App.WakeRevitMessageLoop();
        return true;
    }
}

/// <summary>
/// The host document's side of a staged pass: the links it holds, their
/// state, and one <see cref="RevitLinkedContextExporter"/> per export
/// request.
/// </summary>
internal sealed class RevitLinkedContextHost : ILinkedContextHost<Document>
{
    private readonly ILinkedContextExportRunner _exports;
    private readonly ILogger _log;

    public RevitLinkedContextHost(ILinkedContextExportRunner exports, ILogger log)
    {
        _exports = exports;
        _log = log;
    }

    public bool IsSameDocument(Document document, Document host) => RevitDocumentKeys.IsSameDocument(document, host, _log);

    /// <summary>
    /// A closed document's object stops being valid, so validity stands in for "still open".
    /// </summary>
    public bool IsOpen(Document host) => host.IsValidObject;

    public bool RefusesSync(Document host) => ProjectBinding.ReadDocumentBinding(host).RefusesSync;

    /// <summary>
    /// Throws ArgumentNullException when the host has no key, rather than returning null.
    /// </summary>
    public string KeyOf(Document host) => RevitLinkedContextExporter.HostKeyOf(host, _log);

    public IReadOnlyList<LinkInstanceFacts> ReadLinks(Document host) => RevitLinkInstanceReader.Read(host);

    public IEnumerable<long> LinkElementIds(Document host) => RevitLinkElementChanges.LinkElementIds(host);

    /// <summary>
    /// Each export request gets its own exporter, and with it its own export folder that is deleted
    /// when that exporter disposes.
    /// </summary>
    public ILinkedContextPassExporter NewExporter(Document host) => new RevitLinkedContextExporter(host, _exports, _log);
}

/// <summary>
/// The refresh pipeline's Revit wiring: the host's link copy, placed on the
/// host API context as one export event per staged model.
/// </summary>
internal sealed class RevitLinkedContextRefresher : IExternalEventHandler
{
    private readonly LinkedContextRefresher<Document> _refresher;
    private readonly ILogger _log;
    private ExternalEvent _event;

    private RevitLinkedContextRefresher(
        LinkedContextExportQueue exportQueue,
        ILinkedContextExportRunner exports,
        ILogger log)
    {
        _log = log;
        // The guard is passed as a delegate, so App.CurrentGuard is read at each use rather than
        // captured once.
        _refresher = new LinkedContextRefresher<Document>(
            new RevitLinkedContextHost(exports, log),
            exportQueue,
            Raise,
            line => Write(line),
            TimeProvider.System,
            () => App.CurrentGuard);
    }

    /// <summary>
    /// Registers the two external events (the refresh event and its export
    /// runner) into the long-lived resource set, wires the Revit
    /// document events, and hands back the refresher.
    /// </summary>
    internal static RevitLinkedContextRefresher Start(IRevitEvents events, PayloadResources resources, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(log);

        // Order matters: the runner is bound before the refresher exists, and the refresh event is
        // stored before Subscribe, so no document event can raise an unbound event.
        var exportQueue = new LinkedContextExportQueue(TimeProvider.System);
        var exportEvent = new RevitLinkedContextExportEvent(exportQueue);
        var runner = ExternalEvent.Create(exportEvent);
        // Both external events join the long-lived resource set, which therefore controls their
        // lifetime.
        resources.Add(runner);
        exportEvent.Bind(runner);

        var refresher = new RevitLinkedContextRefresher(exportQueue, exportEvent, log);
        ExternalEvent refreshEvent = ExternalEvent.Create(refresher);
        resources.Add(refreshEvent);
        refresher._event = refreshEvent;
        refresher.Subscribe(events);
        return refresher;
    }

    public string GetName() => "Lanlafen AI linked model refresh";

    /// <summary>
    /// The session is captured at attach time; a reverse session started later is not seen through
    /// this value.
    /// </summary>
    internal void Attach(Document host, string sessionToken) => _refresher.Attach(host, sessionToken, CurrentSession());

    /// <summary>
    /// Requests one compare of the host's links.
    /// </summary>
    internal LinkedContextRefreshRequest RequestRefresh(bool onRequest = false) => _refresher.RequestRefresh(onRequest);

    /// <summary>
    /// Hands a document's compare status request to the refresher.
    /// </summary>
    internal void CompareStatus(Document document) => _refresher.CompareStatus(document);

    /// <summary>
    /// The host document is leaving: clear what it left behind.
    /// </summary>
    internal void Close() => _refresher.Close();

    /// <summary>
    /// The token is null when no reverse session is active; the refresher receives it as is.
    /// </summary>
    public void Execute(UIApplication app) => _refresher.Execute(App.CurrentReverseSession?.SessionToken);

    /// <summary>
    /// Returns null without a reverse session; otherwise the factory opens the client's linked
    /// context session for the current id and token with the uploader it is given.
    /// </summary>
    private static LinkedContextSession? CurrentSession()
    {
        var session = App.CurrentReverseSession;
        return session is null
            ? null
            : new LinkedContextSession(
                session.SessionToken,
                uploader => session.Client.LinkedContextSession(
                    session.SessionId,
                    session.SessionToken,
                    uploader));
    }

    // Revit accepts or queues the raise, or the pass is logged as not taken.
    private void Raise()
    {
        // With no bound event the result is null, which the pattern below treats the same as a
        // refused raise.
        ExternalEventRequest? raised = _event?.Raise();
        if (raised is not (ExternalEventRequest.Accepted or ExternalEventRequest.Pending))
        {
            _log.Warning(
                "[linked-context] Revit did not take the linked model pass's raise ({Raised})",
                raised?.ToString() ?? "(no event bound)");
            return;
        }

        App.WakeRevitMessageLoop();
    }

    private void Write(LinkedContextLogLine line)
    {
        // Any level other than Information or Warning is logged as Error.
        var level = line.Level switch
        {
            LinkedContextLogLevel.Information => LogEventLevel.Information,
            LinkedContextLogLevel.Warning => LogEventLevel.Warning,
            _ => LogEventLevel.Error
        };
        // The collection expression copies the values into the array Serilog's params argument
        // takes.
        _log.Write(level, line.Template, [.. line.Values]);
    }

    private void Subscribe(IRevitEvents events)
    {
        events.DocumentChanged += OnDocumentChanged;
        events.DocumentClosing += OnDocumentClosing;
        events.DocumentClosed += OnDocumentClosed;
    }

    /// <summary>
    /// The refresher supplies the host and the refresh queue; the event args are captured so the
    /// change test runs against this event.
    /// </summary>
    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        => _refresher.OnDocumentChanged(
            (host, queue) => RevitLinkElementChanges.RequestIfLinksChanged(queue, host, e, _log));

    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
        => _refresher.OnDocumentClosing(e.Document, e.DocumentId);

    /// <summary>
    /// Passes whether the close succeeded, so a cancelled close can be told apart from a real one.
    /// </summary>
    private void OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
        => _refresher.OnDocumentClosed(e.DocumentId, e.Status == RevitAPIEventStatus.Succeeded);
}

/// <summary>
/// Which changes make a loaded linked model stale, and the moment one does.
/// </summary>
internal static class RevitLinkElementChanges
{
    /// <summary>
    /// The three tests are passed as delegates, so the queue evaluates only the ones it needs and
    /// in its own order.
    /// </summary>
    internal static bool RequestIfLinksChanged(
        LinkedContextRefreshQueue queue,
        Document host,
        DocumentChangedEventArgs e,
        ILogger log)
        => queue.RequestIfLinksChanged(
            () => IsAPersonsChangeTo(host, e, log),
            () => AddsOrChangesALink(e),
            () => e.GetDeletedElementIds().Select(id => id.Value));

    /// <summary>
    /// The ids of every link instance and link type the host holds.
    /// </summary>
    internal static List<long> LinkElementIds(Document host)
    {
        // Element filters are disposable; the using releases this one after the collector has run.
        using var linkElements = LinkElements();
        using var collector = new FilteredElementCollector(host);
        return [.. collector.WherePasses(linkElements).ToElementIds().Select(id => id.Value)];
    }

    private static bool IsAPersonsChangeTo(Document host, DocumentChangedEventArgs e, ILogger log)
    {
        // Changes to other open documents, and transactions named as the add-in's own, are not
        // counted as a person's change.
        Document changed = e.GetDocument();
        return RevitDocumentKeys.IsSameDocument(changed, host, log)
            && !RevitDocumentWriteGuard.IsFennoRaChange(changed, e.Operation);
    }

    private static bool AddsOrChangesALink(DocumentChangedEventArgs e)
    {
        using var linkElements = LinkElements();
        // A deletion cannot be filtered by class because the element is gone, so deletions reach
        // the queue as raw ids instead.
        return e.GetAddedElementIds(linkElements).Count > 0
            || e.GetModifiedElementIds(linkElements).Count > 0;
    }

    private static ElementFilter LinkElements()
    {
        const int linkKindCount = 2;
        var linkKinds = new List<Type>(linkKindCount);
        // SetCount sizes the list to two entries so the span below can fill them in place before
        // the filter is built from the list.
        CollectionsMarshal.SetCount(linkKinds, linkKindCount);
        Span<Type> kinds = CollectionsMarshal.AsSpan(linkKinds);
        kinds[0] = typeof(RevitLinkInstance);
        kinds[1] = typeof(RevitLinkType);
        return new ElementMulticlassFilter(linkKinds);
    }
}
