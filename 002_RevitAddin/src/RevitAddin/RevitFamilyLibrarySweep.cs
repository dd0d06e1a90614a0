using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Captures the active project's loadable types and families into the service's catalog.
/// Runs as an ExternalEvent on Revit's main thread: a DocumentChanged that touches types,
/// families or levels arms a pass. The symbol walk spans as many paced passes as it needs,
/// and only a completed walk is shaped and offered to the publisher, which skips a POST
/// whose hash did not change.
/// </summary>
public sealed class RevitFamilyLibrarySweep : IExternalEventHandler, IDisposable
{
    const string Channel = "family-sweep";

    /// Loadable symbols read per cursor slice; a pass reads slices until its deadline.
    const int SymbolSliceSize = 200;

    /// Passes one lap may make without advancing its cursor or measuring a type box
    /// before it stops re-raising and waits for the next change or seed.
    const int LapStallPassLimit = 3;
    /// Types measured per plan-bounds measuring call.
    const int TypesPerMeasurementBatch = 32;

    private readonly Func<ServiceClient> _serviceClient;
    private readonly Func<Autodesk.Revit.DB.Document?> _activeDocument;
    private readonly ILogger _log;
    private readonly IClock _clock;
    private readonly IPumpWaker? _continuationWaker;
    private ExternalEvent? _event;
    private string? _sessionId;
    private string? _sessionToken;

    // The lap's state lives in these fields so a symbol walk can span several passes:
    // each pass advances the cursor until its deadline. RequestSeed starts a fresh lap,
    // and so does a changed document. A walk that makes no progress for
    // LapStallPassLimit consecutive passes stops re-raising until a new event re-seeds it.
    private readonly SweepCursor _lapCursor = new();
    private readonly SweepStallGuard _lapStallGuard = new(LapStallPassLimit);
    private readonly LapRestartLatch _lapRestart = new();
    private readonly HumanChangeLatch _humanChange = new();
    private Autodesk.Revit.DB.Document? _lapDocument;
    private List<long>? _lapSymbolIds;
    private IReadOnlyDictionary<long, double[]>? _lapMeasuredPlanBounds;
    private bool _lapMeasuredABatch;
    private List<LoadableSymbolFact>? _lapFacts;

    /// True while a symbol walk is mid-lap, or a pass is pending for a paired session.
    public bool HasPendingRead => _lapSymbolIds is not null || (_pending && _sessionId is not null);

    private readonly RevitFamilyLibraryPublisher _publisher;

    // Own writes open a one-second quiet window that defers the capture; human edits
    // and seeds read at once.
    private readonly BusyLatch _ownChangesQuiet;
    private readonly Timer _captureTimer;
    private bool _urgentRead;
    private volatile bool _disposed;
    private volatile bool _pending;

    /// <summary>Number of completed captures, touched only on the executor thread.</summary>
    internal int CompletedCaptureCount { get; private set; }
    public RevitFamilyLibrarySweep(Func<ServiceClient> serviceClient,
                                   Func<Autodesk.Revit.DB.Document?> activeDocument,
                                   ILogger log,
                                   IClock clock,
                                   IPumpWaker? continuationWaker = null)
    {
        _serviceClient = serviceClient ?? throw new ArgumentNullException(nameof(serviceClient));
        _activeDocument = activeDocument ?? throw new ArgumentNullException(nameof(activeDocument));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _continuationWaker = continuationWaker;
        _publisher = new RevitFamilyLibraryPublisher(
            clock, log, () => App.CurrentSender);
        _ownChangesQuiet = new BusyLatch(clock, TimeSpan.FromSeconds(1));
        // Created disarmed; only DeferOwnCapture arms it.
        _captureTimer = new Timer(
            _ => WakeCapture(),
            null,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>Late-bind the ExternalEvent (constructed in OnStartup). Until bound,
    /// every raise is a no-op.</summary>
    public void Bind(ExternalEvent externalEvent) => _event = externalEvent;

    /// <summary>Fired after a captured library was offered as changed.</summary>
    public Action? OnLibraryChanged { get; set; }

    /// <summary>Document-scoped counterpart of <see cref="OnLibraryChanged"/>.</summary>
    public Action<Autodesk.Revit.DB.Document>? OnLibraryChangedForDocument { get; set; }

    /// <summary>Called from Core's connect success. The ExternalEvent runs on
    /// Revit's main thread; its POST runs on the channel's worker.</summary>
    public void SetSession(string sessionId, string sessionToken)
    {
        // A session set after disposal is ignored, so a disposed sweep never posts.
        if (_disposed) return;
        _publisher.SetSession(sessionId, sessionToken);
        _sessionId = sessionId;
        _sessionToken = sessionToken;
    }

    /// <summary>Called on disconnect: queued syncs must not POST with a stale session.</summary>
    public void ClearSession()
    {
        _publisher.SetSession(null, null);
        _sessionId = null;
        _sessionToken = null;
    }

    /// <summary>Subscribe to Revit's DocumentChanged (the runner's event seam).</summary>
    public void Subscribe(RevitAddin.Loader.IRevitEvents events)
    {
        ArgumentNullException.ThrowIfNull(events);
        events.DocumentChanged += OnDocumentChanged;
    }

    /// <summary>
    /// Force one capture that starts a fresh lap, without waiting for a document change
    /// or for the own-write quiet window.
    /// </summary>
    public void RequestSeed()
    {
        if (_disposed) return;
        _urgentRead = true;
        // A seed reads at once, so any deferred wake-up from an earlier own write is cancelled.
        _captureTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _pending = true;
        _lapRestart.Request();
        Raise();
    }

    internal void OnWritesAuthorized(Autodesk.Revit.DB.Document document)
    {
        try
        {
            // The owed measurement is taken only when the document can be measured, and taking it
            // clears what is owed.
            if (RevitFamilyParams.CanMeasure(document) &&
                RevitDocumentWriteGuard.MeasuredTypeBoxesOf(document).TakeOwedMeasurement())
                RequestSeed();
        }
        catch (Exception e)
        {
            _log.Warning(e, "[family-lib] could not read the library again for a type measurement a write hold skipped");
        }
    }

    public string GetName() => "Lanlafen AI family-library sweep";

    /// <summary>
    /// A change that touches types, families or levels arms a capture pass. Own writes
    /// are deferred by the quiet window; human edits read at once.
    /// </summary>
    private void OnDocumentChanged(object? sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
    {
        if (_disposed) return;
        try
        {
            if (!TouchesTypesOrFamilies(e)) return;
            if (RevitDocumentWriteGuard.IsFennoRaChange(e.GetDocument(), e.Operation))
                _ownChangesQuiet.Observe(true);
            else
            {
                _humanChange.Record();
                _urgentRead = true;
                // A human edit reads at once, so a pending quiet-window wake-up is cancelled.
                _captureTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
            _pending = true;
            _lapRestart.Request();
            // When deferred, DeferOwnCapture has armed the timer, which raises the pass later.
            if (!DeferOwnCapture()) Raise();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "[family-lib] DocumentChanged capture failed");
        }
    }

    private static bool TouchesTypesOrFamilies(Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
    {
        var document = e.GetDocument();
        foreach (var id in e.GetAddedElementIds().Concat(e.GetModifiedElementIds()).Concat(e.GetDeletedElementIds()))
        {
            var element = document.GetElement(id);
            // An id that no longer resolves, such as a deleted element, cannot be classified, so
            // it counts as touching and arms a pass.
            if (element is null || element is ElementType || element is Autodesk.Revit.DB.Family ||
                element is Autodesk.Revit.DB.Level) return true;
        }
        return false;
    }

    private void Raise()
    {
        if (_disposed || _event is null) return;
        _event.Raise();
        App.WakeRevitMessageLoop();
    }

    /// <summary>ExternalEvent callback on Revit's API context: advances the symbol walk
    /// until the pass deadline and, once the walk completes, shapes the library and offers
    /// it for POST. Nothing is published while a walk is incomplete.</summary>
    public void Execute(UIApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // Both flags are cleared before the work, and each path that still owes a read sets
        // _pending again.
        if (_disposed || !_pending) return;
        if (DeferOwnCapture()) return;
        _urgentRead = false;
        _pending = false;
        // The operation hold covers the whole pass: the read and the POST alike.
        var guard = App.CurrentGuard;
        // Without a guard the pass runs uncancellable.
        var token = guard?.BeginOperation(Channel) ?? CancellationToken.None;
        try
        {
            var client = _serviceClient();
            // Read before the walk, so the offer carries the publisher generation current when the
            // pass began.
            var epoch = _publisher.Generation;
            // The session is copied into locals so a ClearSession during the pass cannot change
            // what this pass posts with.
            var sessionId = _sessionId;
            var sessionToken = _sessionToken;
            if (client is null || string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(sessionToken))
            {
                _pending = true;  // re-capture on the next pairing
                return;
            }
            var document = _activeDocument() ?? app.ActiveUIDocument?.Document;
            // A family document or no document ends the pass with _pending cleared, so nothing
            // re-runs until a new change or seed.
            if (document is null || document.IsFamilyDocument) return;
            // A document bound to refuse sync is not captured; its partial lap is dropped.
            if (ProjectBinding.ReadDocumentBinding(document).RefusesSync)
            {
                // _pending stays cleared here as well, so nothing re-runs until a new change or
                // seed.
                ClearLap();
                return;
            }

            // An elapsed deadline stops a pass between slices.
            var deadline = PassDeadline.After(_clock, App.MaxApplyPassDuration);
            // Compared with the cursor after the pass to tell the stall guard whether this pass
            // advanced.
            var priorPosition = _lapCursor.Position;
            // Reset per pass so only a batch measured in this pass counts as progress.
            _lapMeasuredABatch = false;
            var symbolWalkComplete = AdvanceLap(document, token, deadline);
            var walkMadeProgress = RecordLapOutcome(
                guard, symbolWalkComplete, priorPosition);

            if (!symbolWalkComplete)
            {
                _pending = true;
                _log.Debug("[family-lib] symbol walk truncated at {Position}/{Total}; continuing next pass",
                    _lapCursor.Position, _lapSymbolIds?.Count ?? 0);
                // A stalled walk keeps _pending set but is not re-raised; the next change or seed
                // runs it.
                if (walkMadeProgress)
                    RaisePacedOrDefer(guard);
                return;
            }

            // An empty fact list shapes an empty library.
            var snapshot = RevitFamilyLibraryReader.Shape(document, _lapFacts ?? new List<LoadableSymbolFact>());
            CompletedCaptureCount++;
            _log.Debug("[family-lib] completed native capture {Capture}; {Types} type(s)",
                CompletedCaptureCount, snapshot.Entries?.Count ?? 0);
            // Taken before ClearLap, which releases the lap's human-change record as discarded.
            var anyHumanChange = _humanChange.TakeCompletedLap();
            ClearLap();
            // A restart requested during this lap re-raises a pass, and the snapshot just shaped
            // is still offered below.
            if (_lapRestart.OwesAnotherLap())
            {
                _pending = true;
                RaisePacedOrDefer(guard);
            }
            // The hash lets the publisher skip a POST whose library matches the last one offered.
            var hash = FamilyLibrarySerializer.Hash(snapshot);
            if (!_publisher.Offer(
                    document, client, sessionId!, sessionToken!,
                    epoch, snapshot, hash, anyHumanChange))
            {
                _log.Debug("[family-lib] swept library unchanged ({Count} types); hash-skipping POST",
                    snapshot.Entries?.Count ?? 0);
                return;
            }
            OnLibraryChanged?.Invoke();
            OnLibraryChangedForDocument?.Invoke(document);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[family-lib] sweep/POST failed");
        }
        finally
        {
            // Pairs with BeginOperation on every exit path, the early returns included.
            guard?.EndOperation();
        }
    }

    /// Records this pass with the stall guard; returns whether the walk should be
    /// re-raised.
    private bool RecordLapOutcome(OperationGuard? guard, bool complete,
                                  int positionBeforeThisPass) {
        // A held channel truncates the walk on purpose; its resume re-raises it.
        if (!complete && guard?.IsHalted == true) {
            _log.Debug("[family-lib] symbol walk truncated while the channel is held; its re-raise waits for the hold to lift (a Reconnect re-seeds it)");
            return true;
        }
        var stalled = _lapStallGuard.RecordPass(
            !complete,
            _lapCursor.Position != positionBeforeThisPass || _lapMeasuredABatch);
        if (stalled.JustReachedLimit)
            _log.Warning("[family-lib] symbol walk made no progress for {Count} " +
                "consecutive passes — pausing its re-raise until a new event " +
                "(a type/family change, an attach seed) revives it",
                LapStallPassLimit);
        return stalled.StillInProgress;
    }

    /// <summary>Advance the lap until the pass deadline: open it lazily, measure the plan
    /// bounds in batches, then read the symbols slice by slice. Resumes where the previous
    /// pass stopped; a fresh lap (document replaced, or a restart request) starts from
    /// cursor zero. False = paced out or failed before completion.</summary>
    private bool AdvanceLap(Autodesk.Revit.DB.Document document, CancellationToken token,
        PassDeadline deadline)
    {
        // Identity is by reference: a different Document object, even for the same model, starts a
        // fresh lap from cursor zero.
        var sameDocument = _lapSymbolIds is not null &&
            ReferenceEquals(document, _lapDocument);
        if (_lapRestart.StartsFreshLap(sameDocument))
        {
            ClearLap();
            _lapDocument = document;
            _humanChange.CaptureAtLapStart();
        }

        // The id list is taken once per lap; types added mid-lap arrive through the restart that
        // their change requests.
        _lapSymbolIds ??= RevitFamilyLibraryReader.LoadableSymbolIds(document);
        _lapFacts ??= new List<LoadableSymbolFact>();

        var symbolIds = _lapSymbolIds;
        try
        {
            // Only a complete measurement is stored; the deadline and cancellation can stop the
            // loop between batches, before any symbol is read.
            while (_lapMeasuredPlanBounds is null)
            {
                if (token.IsCancellationRequested || deadline.Expired(_clock.Now))
                    return false;
                var measurement = RevitFamilyParams.MeasureInactivePlanBounds(
                    document,
                    symbolIds,
                    TypesPerMeasurementBatch,
                    out var complete);
                _lapMeasuredABatch = true;
                if (complete)
                    _lapMeasuredPlanBounds = measurement;
            }
            var measuredPlanBounds = _lapMeasuredPlanBounds;
            while (!_lapCursor.Complete)
            {
                if (token.IsCancellationRequested || deadline.Expired(_clock.Now))
                    return false;
                foreach (var id in _lapCursor.NextSlice(symbolIds, SymbolSliceSize)) {
                    var fact = RevitFamilyLibraryReader.ReadLoadableSymbol(
                        document, id, measuredPlanBounds);
                    // A symbol that yields no fact is dropped, so a snapshot can hold fewer
                    // entries than the lap had ids.
                    if (fact is not null) _lapFacts.Add(fact);
                }
            }
        }
        // Lap abandoned; the next pass restarts it.
        catch (Exception ex)
        {
            // A failure drops the whole lap, cursor included, so the next pass reads from the
            // start.
            ClearLap();
            _log.Warning(ex,
                "[family-lib] symbol walk failed mid-lap (non-fatal); the next pass restarts it");
            return false;
        }
        return true;
    }

    private void ClearLap()
    {
        _lapDocument = null;
        _lapSymbolIds = null;
        _lapMeasuredPlanBounds = null;
        _lapFacts = null;
        _lapCursor.Reset();
        _humanChange.ReleaseDiscardedLap();
    }

    /// <summary>A paced re-raise: with a guard, RunOrDefer lets a held channel defer the
    /// raise for its resume rather than dropping it.</summary>
    private void RaisePacedOrDefer(OperationGuard? guard)
    {
        if (guard is null) { RaisePaced(); return; }
        guard.RunOrDefer(Channel, () =>
        {
            try { RaisePaced(); }
            catch (Exception ex)
            {
                _log.Error(ex, "[family-lib] could not re-raise the symbol walk; it waits for the next type or family change");
            }
        });
    }

    /// <summary>Re-raise the walk through the continuation waker when there is one,
    /// otherwise directly.</summary>
    private void RaisePaced()
    {
        if (_disposed || _event is null) return;
        if (_continuationWaker is not null)
        {
            // The waker decides when the raise happens; this path does not wake the message loop
            // itself.
            _continuationWaker.Wake(RaiseContinuation);
            return;
        }

        RaiseContinuation();
        App.WakeRevitMessageLoop();
    }

    private void RaiseContinuation()
    {
        _event?.Raise();
    }

    /// <summary>
    /// Defers a capture while own writes are still settling, unless the read is urgent or
    /// a walk is mid-lap; the timer wakes it once the quiet window has passed.
    /// </summary>
    private bool DeferOwnCapture()
    {
        var quietFor = _ownChangesQuiet.QuietRemaining;
        // A walk already mid-lap is never deferred, so own writes cannot stretch a started lap.
        if (_urgentRead || _lapSymbolIds is not null || quietFor <= TimeSpan.Zero)
            return false;
        // One-shot: the timer fires once when the quiet window ends and raises the deferred
        // capture.
        _captureTimer.Change(quietFor, Timeout.InfiniteTimeSpan);
        return true;
    }

    private void WakeCapture()
    {
        try { if (!_disposed) Raise(); }
        catch (Exception ex) { _log.Error(ex, "[family-lib] could not wake a deferred capture"); }
    }

    /// <summary>Severs session state, drops the lap, and disposes the timer and the
    /// publisher.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Once nulled, Raise and RaisePaced return without raising.
        _event = null;
        _pending = false;
        _sessionId = null;
        _sessionToken = null;
        ClearLap();
        _captureTimer.Dispose();
        _publisher.Dispose();
    }
}
