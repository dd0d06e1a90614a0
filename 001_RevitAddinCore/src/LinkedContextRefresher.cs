using System.Text.Json;
using System.Threading.Tasks;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Runs the linked-context pass for the attached host. DocumentChanged, status
/// comparisons and explicit requests record a refresh on the queue and raise; on
/// the dispatch thread the raise reads each linked model, records the link facts,
/// and runs a pass that exports and uploads the linked models through the host's
/// exporter and the session's service.
/// </summary>
public sealed class LinkedContextRefresher<THost>
    where THost : class
{
    private readonly ILinkedContextHost<THost> _host;
    private readonly LinkedContextExportQueue _exports;
    private readonly Action _raise;
    private readonly Action<LinkedContextLogLine> _log;
    private readonly Func<OperationGuard?> _guard;
    private const string GuardChannel = "linked-context";
    private const string PassGuardChannel = "linked-context-pass";
    /// <summary>
    /// The host and session that passes run for. It is null when nothing is attached, after Close,
    /// and between a closing of the attached document and its cancellation.
    /// </summary>
    private Target? _target;
    // Between OnDocumentClosing and OnDocumentClosed, the target a canceled close
    // gives back.
    private (int DocumentId, Target Target)? _closing;

    public LinkedContextRefresher(
        ILinkedContextHost<THost> host,
        LinkedContextExportQueue exports,
        Action raise,
        Action<LinkedContextLogLine> log,
        TimeProvider clock,
        Func<OperationGuard?> guard)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _exports = exports ?? throw new ArgumentNullException(nameof(exports));
        _raise = raise ?? throw new ArgumentNullException(nameof(raise));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _guard = guard ?? throw new ArgumentNullException(nameof(guard));
        Queue = new LinkedContextRefreshQueue(clock);
    }

    public LinkedContextRefreshQueue Queue { get; }

    /// <summary>
    /// Binds the passes to the host and its session and raises one, or does
    /// nothing when the session is no longer the pane's. The queued exports of a
    /// previously attached host are ended.
    /// </summary>
    public void Attach(THost host, string attachedToken, LinkedContextSession? current)
    {
        ArgumentNullException.ThrowIfNull(host);
        // A stale token leaves the current target, queue session and refusals exactly as they
        // were.
        if (current is null || current.SessionToken != attachedToken)
        {
            Write(LinkedContextLogLevel.Information,
                "the attached session is no longer the pane's; linked models are not read for it");
            return;
        }
        // The old target is taken before it is replaced, so its queued exports can be failed once
        // the new session has started.
        var abandoned = _target;
        _target = new Target(host, current);
        // Upload refusals recorded for the previous session do not carry over to the new one.
        _refusals.Clear();
        Queue.StartSession();
        // EndQueuedExports logs its own failures, so the raise below still runs.
        if (abandoned is not null) { EndQueuedExports(abandoned.Host); }
        _raise();
    }

    /// <summary>Records a change the refresh is owed for and raises a pass.</summary>
    public LinkedContextRefreshRequest RequestRefresh(bool onRequest)
    {
        var result = Queue.Request(onRequest);
        // Only a Raise result raises. The other results leave raising to the queue.
        if (result == LinkedContextRefreshRequest.Raise) { _raise(); }
        return result;
    }

    /// <summary>
    /// When the queue compares status, reads the attached host's links for the
    /// given document and raises a pass if they changed.
    /// </summary>
    public void CompareStatus(THost document)
    {
        try
        {
            // This is checked first, so links are not read at all when the queue is not comparing
            // status.
            if (!Queue.ComparesStatus) { return; }
            var attached = _target;
            // A document other than the attached one never raises.
            if (attached is not null
                && _host.IsSameDocument(document, attached.Host)
                && Queue.RequestIfChanged(_host.ReadLinks(attached.Host)))
            {
                _raise();
            }
        }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Warning,
                "the linked model status could not be read at the start of an apply ({FailureType})",
                ex.GetType().Name);
        }
    }

    public void Close()
    {
        // Clearing _closing as well means a later OnDocumentClosed can no longer restore a target.
        _target = null;
        _closing = null;
        Queue.EndSession();
        // No queued export may stay waiting on a document the queue has forgotten.
        _exports.FailAllPending();
    }

    /// <summary>
    /// Runs on the dispatch thread. Any exception here is logged, so the queue
    /// stays able to start a later pass.
    /// </summary>
    public void Execute(string? currentSessionToken)
    {
        try
        {
            // While the guard is halted the pass is deferred and raised again when
            // the guard goes idle.
            var checkedGuard = _guard();
            // A null guard means there is no halting, and the pass proceeds at once.
            if (checkedGuard is not null && checkedGuard.IsHalted)
            {
                // The deferred action raises instead of beginning directly, so target, session and
                // refusal checks run again when it fires.
                checkedGuard.RunOrDefer(GuardChannel, RaiseOwedPass);
                return;
            }
            var bound = _target;
            if (bound is null || !_host.IsOpen(bound.Host)) { return; }
            // A pass is only read for the session the pane is bound to.
            if (currentSessionToken != bound.Session.SessionToken) { return; }
            // The host may refuse a sync at this point.
            if (_host.RefusesSync(bound.Host)) { return; }
            // When the queue declines, nothing was begun, so there is no run to complete.
            if (!Queue.TryBegin(out var run)) { return; }
            Begin(bound, run);
        }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Error,
                "the linked model pass could not be started ({FailureType}) {StackTrace}",
                ex.GetType().Name, ex.StackTrace);
        }
    }

    private readonly LinkExportDurations _durations = new();
    private readonly LinkUploadRefusals _refusals = new();

    private void Begin(Target target, LinkedContextRefreshRun run)
    {
        // These are declared outside the try, so the catch can dispose whatever was built before
        // the failure. CleanUp skips the ones that are still null.
        PassHold? held = null;
        ILinkedContextPassExporter? exporter = null;
        GcsResumableUpload? uploader = null;
        Task<LinkedContextPassResult> pass;
        try
        {
            // The hold is made first, so the guard's timeout can stop the run during the rest of
            // the setup.
            held = new PassHold(_guard(), run);
            var models = _host.ReadLinks(target.Host);
            // The link facts are recorded before the exporter is built.
            Queue.FactsRead(run, models, _host.LinkElementIds(target.Host));
            exporter = _host.NewExporter(target.Host);
            uploader = new GcsResumableUpload();
            var raw = target.Session.OpenService(uploader);
            // Uploads, registry writes and exports of the pass wait while the
            // guard is halted.
            var service = new HeldService(raw, held);
            var exports = new ExportsOfARun(exporter, run, held);
            pass = LinkedContextPass.RunAsync(
                models, service, exports, _durations, _refusals, run.OnRequest, run.Token,
                line => _log(new(LinkedContextLogLevel.Warning, "[linked-context] {Line:l}", [line])));
        }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Warning,
                "the linked model pass could not start ({FailureType})", ex.GetType().Name);
            try
            {
                CleanUp(exporter);
                CleanUp(uploader);
                CleanUp(held);
            }
            finally { End(run, null); }
            return;
        }
        // Not awaited: the dispatch frame returns before the pass finishes, and
        // ObserveAsync observes its completion.
        _ = ObserveAsync(pass, run, exporter, uploader, held);
    }

    /// <remarks>
    /// Waits for the pass without rethrowing, disposes what the pass owned, writes
    /// the pass report and then completes the run.
    /// </remarks>
    private async Task ObserveAsync(Task<LinkedContextPassResult> pass,
        LinkedContextRefreshRun run, ILinkedContextPassExporter? exporter,
        GcsResumableUpload? uploader, PassHold hold)
    {
        try
        {
            // SuppressThrowing keeps a faulted or canceled pass from throwing here. The report
            // reads the outcome from the task itself.
            await ((Task)pass).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            // Owned objects are disposed before the report is written, and their failures are
            // logged by CleanUp.
            CleanUp(exporter);
            CleanUp(uploader);
            CleanUp(hold);
            // The report is written before the run completes.
            foreach (var line in LinkedContextPassReport.Lines(pass, run.Token,
                Queue.RetriesLeft(run)))
            {
                _log(line);
            }
        }
        finally
        {
            // This is in a finally, so the run completes even if the report or the log throws.
            End(run, pass);
        }
    }

    private void CleanUp(IDisposable? owned)
    {
        try { owned?.Dispose(); }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Error,
                "the linked model pass's {Owned} could not be cleaned up ({FailureType})",
                owned!.GetType().Name, ex.GetType().Name);
        }
    }

    private void End(LinkedContextRefreshRun run, Task<LinkedContextPassResult>? pass)
    {
        // A true answer from Complete raises another pass straight away.
        if (Queue.Complete(run, pass)) { _raise(); }
    }

    /// <summary>
    /// Fails the host's queued exports, so no request keeps waiting on a host the
    /// passes have left.
    /// </summary>
    private void EndQueuedExports(THost host)
    {
        // Queued exports are found by the host's key, not by the host object.
        try { _exports.FailPending(_host.KeyOf(host)); }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Warning,
                "the host's queued linked model exports could not be ended ({FailureType})",
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// Raises the pass that was deferred while the guard was halted.
    /// </summary>
    private void RaiseOwedPass()
    {
        // This runs as the guard's deferred action, so a throw is logged here instead of escaping
        // into the guard.
        try { _raise(); }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Error,
                "the linked model pass owed while sync was held could not be raised ({FailureType}); the next link change, apply or refresh raises it",
                ex.GetType().Name);
        }
    }

    private void Write(LinkedContextLogLevel level, string template, params object[] values)
    {
        // Every line gets the same prefix as the pass's own lines written in Begin.
        _log(new LinkedContextLogLine(level, "[linked-context] " + template, values));
    }

    public void OnDocumentChanged(Func<THost, LinkedContextRefreshQueue, bool> asksForAPass)
    {
        ArgumentNullException.ThrowIfNull(asksForAPass);
        try
        {
            var attached = _target;
            // The callback decides both what is recorded on the queue and whether a pass is
            // raised.
            if (attached is not null && asksForAPass(attached.Host, Queue)) { _raise(); }
        }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Warning,
                "DocumentChanged capture failed ({FailureType})", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Ends the session when the closing host is the attached one, remembering it
    /// in case the close is canceled.
    /// </summary>
    public void OnDocumentClosing(THost closing, int documentId)
    {
        try
        {
            var attached = _target;
            if (attached is not null && _host.IsSameDocument(closing, attached.Host))
            {
                // Remembered against the document id, so only this exact close
                // can resume the pane.
                _closing = (documentId, attached);
                _target = null;
                Queue.EndSession();
            }
        }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Warning,
                "the closing host's pass could not be ended ({FailureType})", ex.GetType().Name);
        }
        // This runs for any closing host, attached or not. It sits outside the try, so a failing
        // EndSession still ends the exports.
        EndQueuedExports(closing);
    }

    /// <summary>Restores a pane a canceled close detached and raises so links are
    /// read again for the still-open host.</summary>
    public void OnDocumentClosed(int documentId, bool closed)
    {
        try
        {
            // A notification for another document, or one arriving with nothing remembered, leaves
            // the state unchanged.
            if (_closing is not { } remembered || remembered.DocumentId != documentId) { return; }
            // The memory is cleared before the checks, so it is used at most once.
            _closing = null;
            // Only a canceled close resumes, and only when no other document was
            // attached in the meantime.
            if (closed || _target is not null) { return; }
            _target = remembered.Target;
            // The session is started before raising, so the raised pass finds it active.
            Queue.StartSession();
            _raise();
        }
        catch (Exception ex)
        {
            Write(LinkedContextLogLevel.Warning,
                "linked models could not resume after a canceled close ({FailureType})",
                ex.GetType().Name);
        }
    }

    private sealed record Target(THost Host, LinkedContextSession Session);

    /// <summary>
    /// Holds a pass's requests while the guard is halted. The guard's linked
    /// timeout stops the run when it fires; Dispose releases the registration and
    /// the source.
    /// </summary>
    private sealed class PassHold : IDisposable
    {
        private readonly OperationGuard? _guard;
        private readonly LinkedContextRefreshRun _run;
        private readonly CancellationTokenSource? _stop;
        private readonly CancellationTokenRegistration _stopping;
        public PassHold(OperationGuard? guard, LinkedContextRefreshRun run)
        {
            _guard = guard;
            _run = run;
            // A cancellation of the guard's linked source stops the run.
            _stop = guard?.LinkedTimeout(Timeout.InfiniteTimeSpan);
            // Without a guard there is no source, and the default registration disposes as a
            // no-op.
            _stopping = _stop?.Token.Register(run.Stop) ?? default;
        }
        public async Task WhileHeldAsync()
        {
            // IsHalted is checked again after every wake, because the guard may halt again before
            // this continuation runs.
            while (_guard is { IsHalted: true })
            {
                // Waits until the guard runs the deferred action, or until the
                // run is canceled.
                var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _guard!.RunOrDefer(PassGuardChannel, () => gate.TrySetResult());
                // Canceling the run throws OperationCanceledException out of the waiting export,
                // upload or registry write.
                await gate.Task.WaitAsync(_run.Token).ConfigureAwait(false);
            }
        }
        public void Dispose()
        {
            _stopping.Dispose();
            _stop?.Dispose();
        }
    }

    /// <summary>
    /// Waits out a halted guard before each export and tells the run about every
    /// export that was executed.
    /// </summary>
    private sealed class ExportsOfARun : ILinkedDocumentExporter
    {
        private readonly ILinkedDocumentExporter _exporter;
        private readonly LinkedContextRefreshRun _run;
        private readonly PassHold? _hold;
        public ExportsOfARun(ILinkedDocumentExporter exporter, LinkedContextRefreshRun run, PassHold? hold)
        {
            _exporter = exporter;
            _run = run;
            _hold = hold;
        }
        public async Task<LinkExport> ExportAsync(LinkedContextEntry entry, CancellationToken cancellationToken)
        {
            await _hold!.WhileHeldAsync().ConfigureAwait(false);
            var export = await _exporter.ExportAsync(entry, cancellationToken).ConfigureAwait(false);
            // Only exports with an Executed value are counted.
            if (export.Executed is not null) { _run.ExportRan(); }
            return export;
        }
    }

    /// <summary>
    /// A service that waits out a halted guard before each upload and registry
    /// write; registry reads go straight through.
    /// </summary>
    private sealed class HeldService : ILinkedContextService
    {
        private readonly ILinkedContextService _service;
        private readonly PassHold _hold;
        public HeldService(ILinkedContextService service, PassHold hold)
        {
            _service = service;
            _hold = hold;
        }
        /// <summary>
        /// Registry reads are never held.
        /// </summary>
        public Task<LinkedContextRegistry> GetRegistryAsync(CancellationToken cancellationToken)
            => _service.GetRegistryAsync(cancellationToken);
        public async Task<LinkedContextAck> UploadAsync(LinkedContextEntry entry,
            GzippedIfc file, CancellationToken cancellationToken)
        {
            await _hold.WhileHeldAsync().ConfigureAwait(false);
            return await _service.UploadAsync(entry, file, cancellationToken).ConfigureAwait(false);
        }
        public async Task<LinkedContextRegistry> PutRegistryAsync(
            LinkedContextRegistry registry, CancellationToken cancellationToken)
        {
            await _hold.WhileHeldAsync().ConfigureAwait(false);
            return await _service.PutRegistryAsync(registry, cancellationToken).ConfigureAwait(false);
        }
    }
}
