/*
 * Starts a Revit add-in as a loader that hosts a replaceable payload. Startup resolves the build
 * variant and log level, creates a rolling file logger, and builds the ribbon, the dockable pane
 * and a Reload now external event; it then chooses a staged or installed payload and starts it.
 * Update answers and swap results become notices on the pane's bar. The user's Reload now or Later
 * choice drives a retry schedule that raises the external event, with a Revit Idling handler as
 * the fallback. After a swap, proof that the old payload unloaded is measured on later dispatcher
 * passes or Idling and recorded back into the swap.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitAddin.Core;
using RevitAddin.Update;
using UpdateOutcome = RevitAddin.Update.UpdateOutcome;
using Serilog;
using Serilog.Core;

namespace RevitAddin.Loader;

/// <remarks>
/// Owns how the loader's log sink is created: the file under the local application data folder,
/// its level, its enrichment. The verdict reads <c>Component</c> and <c>ProcessId</c> from the
/// loader's file.
/// </remarks>
internal static class LoaderLogger
{
    /// <summary>
    /// The level resolves once, here (default per session type, optional override, invalid
    /// values name the correction). Call before the first write.
    /// </summary>
    public static Logger Create(bool verifierMode, out string? unrecognizedLevel)
    {
        // Log files live in a per-user folder under local application data; CreateDirectory does
        // nothing when the folder already exists.
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FennoRa",
            "revit-addin",
            "logs");
        Directory.CreateDirectory(directory);
        // The environment override goes to AddinLogLevel.Resolve, which reports whether it
        // understood the value. Only a value it did not understand is handed back, so the caller
        // can warn about it once a logger exists.
        var override_ = Environment.GetEnvironmentVariable("FENNORA_LOG_LEVEL");
        var resolved = AddinLogLevel.Resolve(override_, verifierMode, out var understood);
        unrecognizedLevel = understood ? null : override_;

        // Enum.Parse expects the resolved string to be a Serilog level name. Writes are buffered
        // and flushed every second. The file rolls daily, with the date inserted before the
        // extension, and the 14 newest files are kept.
        return new LoggerConfiguration()
            .MinimumLevel.Is(Enum.Parse<Serilog.Events.LogEventLevel>(resolved))
            .Enrich.WithProperty(
                "Component",
                verifierMode ? "verifier" : "production-addin")
            .Enrich.WithProperty("ProcessId", Environment.ProcessId)
            .WriteTo.File(
                Path.Combine(directory, "revit-addin-.log"),
                buffered: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                outputTemplate:
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] " +
                    "[{Component}] [pid {ProcessId}] {SourceContext:l} {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }
}

/// <summary>The loader's Revit lifecycle: the ribbon and pane exist while the add-in runs.</summary>
public sealed class LoaderApp : IExternalApplication
{
    /// <summary>
    /// Holds unload proofs that are waiting to be measured; each verdict comes back through
    /// RecordUnloadProof.
    /// </summary>
    private readonly UnloadProofSchedule _proofs;

    public LoaderApp() => _proofs = new UnloadProofSchedule(RecordUnloadProof);

    public Result OnStartup(UIControlledApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);

        // The build variant resolves once, here, and is handed on through the environment.
        var variant = AddinRuntime.Resolve(
            application.ActiveAddInId.GetGUID(),
            Environment.GetEnvironmentVariable("FENNORA_ADDIN_VARIANT"));
        // Writes the resolved variant back into the process environment, so later readers of the
        // same variable in this process get the resolved value rather than the raw input.
        Environment.SetEnvironmentVariable(
            "FENNORA_ADDIN_VARIANT", AddinRuntime.EnvironmentValue(variant));

        // Verifier mode is set by the test harness for the verifier run, never by the installer
        // or the user. It names the log component and the user-agent.
        var verifierMode = ClientIdentity.IsVerifier(
            Environment.GetEnvironmentVariable("FENNORA_VERIFIER_ENABLED"));
        // The logger is kept in a field so shutdown can dispose it, and set as the shared
        // Log.Logger for code that logs through the static logger.
        var logger = LoaderLogger.Create(verifierMode, out var unrecognizedLevel);
        _logger = logger;
        Log.Logger = logger;
        var revitVersion = application.ControlledApplication.VersionNumber;
        // The install folder is the folder of the loader assembly; config, trust, and the
        // installed payload are all read relative to it.
        var installDirectory = Path.GetDirectoryName(typeof(LoaderApp).Assembly.Location)
            ?? throw new InvalidOperationException("The loader's assembly has no folder.");
        logger.Information(
            "Lanlafen AI loader starting (Revit {RevitVersion}, loader {LoaderBuild}, contract {Contract}, target {Tfm}, runtime {Runtime}, from {InstallDirectory})",
            revitVersion,
            typeof(LoaderApp).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            LoaderApiVersion.Current,
            LoaderRuntime.Tfm,
            Environment.Version,
            installDirectory);
        // An unrecognized override can only be reported here, after the logger exists, so the
        // warning is deferred from LoaderLogger.Create.
        if (unrecognizedLevel is not null)
        {
            logger.Warning(
                "FENNORA_LOG_LEVEL={Value} is not a Serilog level — running at {Default}. Use one of: {Names}",
                unrecognizedLevel,
                AddinLogLevel.DefaultFor(verifierMode),
                string.Join(", ", AddinLogLevel.Names));
        }

        // The handler is kept in a field so it can be removed again, both on failed startup and on
        // shutdown. Exception objects that are not Exception instances are ignored.
        _logUnhandled = (_, args) =>
        {
            if (args.ExceptionObject is Exception unhandled)
            {
                logger.Fatal(unhandled, "[loader] unhandled exception on a non-UI thread (process may terminate)");
            }
        };
        AppDomain.CurrentDomain.UnhandledException += _logUnhandled;

        var events = new RevitEventHub();
        LoaderRibbon ribbon;
        LoaderPane pane;
        // If the ribbon, pane, pane registration or external event fails, everything done so far
        // is undone and Revit is told the add-in failed. That undo covers the event hub, the
        // unhandled-exception handler and the logger.
        try
        {
            events.Attach(application);
            ribbon = new LoaderRibbon(application);
            pane = new LoaderPane(RequestReloadNow, Later, logger, ReadPaneTitle(installDirectory, logger));
            // Revit receives the pane object itself as the provider; its SetupDockablePane hands
            // over the WPF frame.
            application.RegisterDockablePane(pane.Id, pane.RegisteredTitle, pane);
            // The Reload now handler calls back into this instance, so the external event drives
            // ReloadNow inside Revit's API context.
            _reloadNow = ExternalEvent.Create(new ReloadNowHandler(this));
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Lanlafen AI could not build its ribbon or pane; the add-in does not start");
            events.Detach(application);
            AppDomain.CurrentDomain.UnhandledException -= _logUnhandled;
            _logUnhandled = null;
            // The shared logger is reset before Dispose, so no static write reaches a disposed
            // logger.
            Log.Logger = Logger.None;
            logger.Dispose();
            _logger = null;
            return Result.Failed;
        }
        // These fields are set only after every step succeeded, so OnShutdown's null checks skip
        // whatever startup never built.
        _events = events;
        _pane = pane;

        // StartPayload reads _pane and _events with the null-forgiving operator, so it must run
        // after they are assigned above.
        StartPayload(ribbon, logger, installDirectory, revitVersion, verifierMode, variant);
        return Result.Succeeded;
    }

    // Best-effort convenience: if the build's configuration cannot be loaded the pane title
    // falls back to the product name and startup continues.
    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "A malformed or missing build-identity manifest must not abort loader startup.")]
    private static string ReadPaneTitle(string installDirectory, Serilog.ILogger log)
    {
        try
        {
            // Loads the title from config.default.json beside the loader, with the product title
            // passed as its fallback.
            return AddinPaneTitle.Load(
                LoaderPane.Title,
                null,
                Path.Combine(installDirectory, "config.default.json"),
                null);
        }
#pragma warning disable CA1031 // The loader never fails to build over a missing/malformed manifest file.
        catch (Exception ex)
        {
            log.Warning(ex, "Could not load the pane build label; registering the product title");
            return LoaderPane.Title;
        }
#pragma warning restore CA1031
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);

        _logger?.Information("Lanlafen AI loader shutting down");
        // Set first, so UI-thread callbacks that run after this point (offer answers, reload
        // requests) return without acting.
        _shuttingDown = true;
        _retries.OnShutdown();
        StopRetrying();
        // The running payload is stopped only when a swap was built and something is currently
        // running.
        if (_swap?.Current is { } running)
        {
            _runtime?.StopAtShutdown(running);
        }
        // The proof schedule reports whether the Idling handler must be removed and names any
        // context whose unload is still unproven.
        var proof = _proofs.OnShutdown();
        if (proof.Unsubscribe)
        {
            UnsubscribeProofIdling();
        }
        if (proof.Abandoned is { } context)
        {
            _logger?.Information(
                "[loader] Revit is closing before {Context}'s unload was proven; it is not measured",
                context);
        }
        _events?.Detach(application);
        // The field is nulled after Dispose, so a later call finds no event to raise.
        _reloadNow?.Dispose();
        _reloadNow = null;
        if (_logUnhandled is not null)
        {
            AppDomain.CurrentDomain.UnhandledException -= _logUnhandled;
        }
        Log.Logger = Logger.None; // stop the shared logger before its logs directory goes away
        _logger?.Dispose();
        return Result.Succeeded;
    }
    private readonly NoticeBarState _notices = new();
    private readonly ReloadRetrySchedule _retries = new();
    private bool _shuttingDown;
    private Logger? _logger;
    private UnhandledExceptionEventHandler? _logUnhandled;
    private RevitEventHub? _events;
    private LoaderPane? _pane;
    private PayloadRuntime? _runtime;
    private PayloadHost? _payloadHost;
    private PayloadSwap? _swap;
    private PayloadCandidate.Baseline? _baseline;
    private InstallerUrlResolver? _installerUrls;
    private string? _installedEdition;
    private ExternalEvent? _reloadNow;
    private UIApplication? _waitingOnIdle;
    private UIApplication? _proofIdlingOn;

    private void StartPayload(
        LoaderRibbon ribbon,
        Serilog.ILogger logger,
        string installDirectory,
        string revitVersion,
        bool verifierMode,
        AddinRuntime.Variant variant)
    {
        // Set by OnStartup before this call.
        var pane = _pane!;
        var flags = AddinUpdateFlags.FromEnvironment();
        // A variant that does not allow payload updates neither downloads nor checks for
        // remote payloads.
        if (!AddinRuntime.AllowsPayloadUpdates(variant))
        {
            // Both flags are forced off regardless of what the environment said.
            flags = new AddinUpdateFlags(downloads: false, remoteCheck: false);
        }
        // On a malformed trust file, trust is null and the problem text travels into
        // UpdateSettings; on success the problem is an empty string.
        var (trust, trustProblem) = LoadTrust(installDirectory, logger);
        var loaderTarget = LoaderRuntime.TargetFor(revitVersion);
        // The loader's assembly version names it in the user-agent.
        var loaderIdentity = typeof(LoaderApp).Assembly.GetName().Version?.ToString() ?? "unknown";
        _installedEdition = InstallerUrlResolver.EditionFromInstallDirectory(installDirectory);
        _installerUrls = new InstallerUrlResolver(ClientIdentity.BuildUserAgent(loaderIdentity, revitVersion, verifierMode));
        // The store root is derived from the default root and the variant.
        var store = new PayloadStore(AddinRuntime.PayloadStoreRoot(PayloadStore.DefaultRoot, variant));
        // The host gets a lambda rather than a value because _runtime is created only after the
        // host. The lambda reads the runtime's hosted identity at the time it is called.
        var host = new PayloadHost(
            _events!,
            ribbon,
            pane,
            logger,
            installDirectory,
            revitVersion,
            new UpdateSettings(store, trust, trustProblem, flags, verifierMode, loaderTarget, _installedEdition, _installerUrls),
            () => _runtime?.HostedIdentity,
            OnOfferAnswered);
        _payloadHost = host;
        _runtime = new PayloadRuntime(_events!, ribbon, pane, host, logger);
        // Swap results come back through OnSwapNotice.
        _swap = new PayloadSwap(_runtime, store, loaderTarget, LoaderApiVersion.Current, flags, OnSwapNotice);
        var installedPayload = Path.Combine(installDirectory, "payload");
        // The fallback candidate: the payload folder shipped with the install, carrying the reason
        // text shown when it runs instead of a staged payload.
        _baseline = new PayloadCandidate.Baseline(WhyBaselineRuns, installedPayload);

        // Startup takes the newest prepared payload this Revit accepts, or the baseline.
        var plan = PayloadActivation.Choose(store, trust, loaderTarget, LoaderApiVersion.Current, flags, installedPayload);
        // A baseline plan that had to refuse a staged payload is logged at error level; every
        // other plan is logged as information.
        if (plan is PayloadCandidate.Baseline { RefusedStagedPayload: true })
        {
            logger.Error("[loader] {Why}", plan.Why);
        }
        else
        {
            logger.Information("[loader] starting: {Why}", plan.Why);
        }
        try
        {
            // StartAtLaunch signals a failed start with InvalidOperationException. On success
            // Current is expected to be set, which the following line relies on.
            _swap.StartAtLaunch(plan, _baseline);
            var running = _swap.Current!.Identity;
            logger.Information(
                "[loader] running {Label} ({Commit}, manifest {Manifest})",
                running.Label,
                running.SourceCommit,
                running.ManifestSha256 ?? "none: the installed baseline");
        }
        catch (InvalidOperationException ex)
        {
            logger.Error(ex, "[loader] no payload could be started; the notice bar says so: {Reason}", ex.Message);
        }
    }

    private const string WhyBaselineRuns = "The installed baseline runs in its place.";

    // The update trust left beside the loader by the installer. A malformed one disables the
    // update feature while the loader still runs.
    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "A disabled update feature must never leave Revit without its ribbon.")]
    private static (AddinUpdateTrust? trust, string failure) LoadTrust(string installDirectory, Serilog.ILogger logger)
    {
        // Only FormatException is turned into disabled updates; any other exception propagates out
        // of StartPayload and OnStartup.
        try
        {
            return (AddinUpdateTrust.Load(installDirectory), string.Empty);
        }
        catch (FormatException ex)
        {
            logger.Warning("[loader] updates are disabled: {Reason}", ex.Message);
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Answers may arrive off the UI thread, so the work is moved onto the pane's dispatcher. The
    /// shutdown check sits inside the callback because it runs later. The sequence tells the notice
    /// state whether this answer belongs to the host's current offer.
    /// </summary>
    private void OnOfferAnswered(long sequence, PayloadOffer offer, UpdateOutcome outcome)
    {
        _pane!.OnUiThread(() =>
        {
            if (_shuttingDown)
            {
                return;
            }
            Show(_notices.AfterOffer(offer, outcome, _swap!.LiveSwapAllowed, _payloadHost?.IsCurrentOffer(sequence) ?? false));
            // Once no payload is left to reload, any pending retry schedule is cancelled as well.
            if (_notices.PayloadToReload is null)
            {
                _retries.Cancel();
            }
        });
    }

    private void OnSwapNotice(UpdateNotice notice)
    {
        // A payload that could not start stays a logged failure; every other swap result is expected
        // operation and the notice bar says it.
        if (notice is UpdateNotice.Failed failed)
        {
            _logger?.Error("[loader] {Notice} {Reason}", notice.Text, failed.Reason);
        }
        else if (notice is UpdateNotice.NotRunning notRun)
        {
            // Also name the failure reason at error level, in addition to the notice bar, so a
            // support triage sees why the payload is not running.
            _logger?.Error("[loader] {Notice} {Reason}", notice.Text, notRun.Reason);
        }
        else
        {
            _logger?.Information("[loader] {Notice}", notice.Text);
        }
        // The swap may report from any thread, so the notice update is marshalled onto the UI
        // thread.
        _pane!.OnUiThread(() => Show(_notices.AfterSwap(notice)));

        // A not-running notice without an installer link resolves the latest installer link
        // in the background.
        if (notice is UpdateNotice.NotRunning notRunningNotice && notRunningNotice.InstallerLink is null)
        {
            // Fire-and-forget: the link lookup runs on the thread pool and reports back only
            // through the pane's UI thread.
            _ = System.Threading.Tasks.Task.Run(() => ResolveNotRunningLinkAsync(notRunningNotice.Reason));
        }
    }

    /// <summary>
    /// Resolves the latest installer download link from the update API and updates the notice bar
    /// with the resolved URL. If the API resolution fails, the generic notice stays.
    /// </summary>
    private async System.Threading.Tasks.Task ResolveNotRunningLinkAsync(string reason)
    {
        // Null until StartPayload runs.
        if (_installerUrls is null)
        {
            return;
        }

        try
        {
            // Resolve the latest installer link for the user's edition.
            var resolvedUrl = await _installerUrls.ResolveAsync(serverClientUpdateUrl: null, _installedEdition).ConfigureAwait(false);
            if (resolvedUrl is not null)
            {
                _logger?.Information(
                    "[loader] NotRunning installer link resolved to {ResolvedUrl} (edition: {Edition})",
                    resolvedUrl,
                    _installedEdition ?? "unknown");
                _pane?.OnUiThread(() => Show(_notices.UpdateNotRunningLink(reason, resolvedUrl)));
            }
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "[loader] could not resolve the latest installer link; keeping the generic notice");
        }
    }

    /// <summary>
    /// The notice-state methods may return null; the bar then keeps what it shows.
    /// </summary>
    private void Show(UpdateNotice? notice)
    {
        if (notice is not null)
        {
            _pane!.ShowNotice(notice);
        }
    }

    /// <summary>
    /// Wired as the pane's Reload now action. The pending payload is revalidated first, so a
    /// superseded one is dropped before the request. The retry schedule is keyed by the payload's
    /// manifest hash. If it refuses the request, the reload request is withdrawn.
    /// </summary>
    private void RequestReloadNow()
    {
        RevalidatePendingPayload();
        if (_shuttingDown || !_notices.RequestReload())
        {
            return;
        }
        if (!_retries.Request(_notices.PayloadToReload!.ManifestSha256))
        {
            _notices.CancelReload();
            return;
        }
        // With inApiContext false, a Stop or RestartRequired answer from the raise does not call
        // StopRetrying here.
        RaiseReloadNow(inApiContext: false);
    }

    private void Later()
    {
        // Like an offer answer, choosing Later cancels retries once no payload is left to reload.
        Show(_notices.Later());
        if (_notices.PayloadToReload is null)
        {
            _retries.Cancel();
        }
    }

    private void ReloadNow(UIApplication application)
    {
        RevalidatePendingPayload();

        // The external event may be raised while the idle fallback is also settling the same
        // request. The coordinator grants only one API execution to that request, then retires it.
        if (!ContinueReload(_retries.OnExecute(_notices.PayloadToReload?.ManifestSha256)))
        {
            return;
        }

        // Starts true so that if TryReload throws, the finally treats the attempt as settled,
        // stops retrying, and the exception still propagates.
        var confirmed = true;
        try
        {
            confirmed = TryReload(application);
        }
        finally
        {
            _retries.CompleteAttempt(confirmed);
            // A confirmed attempt, shutdown, or no remaining target ends retrying. Otherwise the
            // Idling fallback is subscribed, and _waitingOnIdle keeps it to one subscription.
            if (confirmed || _shuttingDown || _notices.PayloadToReload is null)
            {
                StopRetrying();
            }
            else if (_waitingOnIdle is null)
            {
                application.Idling += RetryReloadOnIdle;
                _waitingOnIdle = application;
            }
        }
    }

    /// <summary>
    /// True means no further retry is needed. Only a TrySwap that returns false asks for another
    /// attempt.
    /// </summary>
    private bool TryReload(UIApplication application)
    {
        var target = _notices.PayloadToReload;
        if (target is null || _swap is not { } swap || _baseline is null)
        {
            return true;
        }
        // When live swapping is not allowed or nothing runs, the notice is refreshed to say the
        // update applies at restart, and no retry follows.
        if (!swap.LiveSwapAllowed || swap.Current is null)
        {
            _logger?.Warning(
                "[loader] Reload now: {Label} cannot be swapped in this session; it applies when Revit restarts",
                target.Manifest.PayloadLabel);
            Show(_notices.Refresh(liveSwapAllowed: false));
            return true;
        }
        bool swapped;
        try
        {
            swapped = swap.TrySwap(target, _baseline);
        }
        catch (Exception ex) // a payload runtime's own exception: the swap sends Revit back to a usable state
        {
            // The proof is queued even after a throw, because the swap may still have left an old
            // context awaiting unload.
            QueueUnloadProof(application);
            if (swap.Current is { } survivor)
            {
                _logger?.Error(ex, "[loader] Reload now to {Label} failed; {Running} still runs", target.Manifest.PayloadLabel, survivor.Identity.Label);
            }
            else
            {
                _logger?.Error(ex, "[loader] Reload now to {Label} ended with nothing running", target.Manifest.PayloadLabel);
            }
            return true; // Finish contains it; Revit is in a usable state either way
        }
        QueueUnloadProof(application);
        return swapped;
    }

    private void QueueUnloadProof(UIApplication application)
    {
        // Without a pending unload there is nothing to measure.
        var pending = _swap?.UnloadAwaitingProof;
        if (pending is null)
        {
            return;
        }
        // The schedule answers whether a later dispatcher pass and/or an Idling subscription is
        // needed. The application is remembered so the handler can later be removed from it.
        var queued = _proofs.Queue(pending);
        if (queued.NeedsLaterPass)
        {
            _pane!.OnLaterPass(_proofs.OnLaterPass);
        }
        if (queued.NeedsIdlingSubscription)
        {
            application.Idling += MeasureProofOnIdle;
            _proofIdlingOn = application;
        }
    }

    private void MeasureProofOnIdle(object? sender, IdlingEventArgs args)
    {
        // OnIdle returns true once no further measurement is needed, and the handler then removes
        // itself.
        if (_proofs.OnIdle())
        {
            UnsubscribeProofIdling();
        }
    }

    private void UnsubscribeProofIdling()
    {
        if (_proofIdlingOn is { } application)
        {
            application.Idling -= MeasureProofOnIdle;
            _proofIdlingOn = null;
        }
    }

    private void RecordUnloadProof(PendingUnload proof, PayloadUnload verdict)
    {
        // A proven unload logs as information; anything else logs as error. The context and
        // verdict fields are read by whatever checks the log.
        _logger?.Write(
            verdict.Unloaded ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Error,
            "[loader] payload context {Context}: {Verdict}",
            proof.ContextName,
            verdict.Reason);
        if (_swap is { } swap)
        {
            // The verdict is fed back to the swap, and the notice is refreshed because live
            // swapping may now be allowed or not.
            swap.RecordUnloadProof(verdict);
            Show(_notices.Refresh(swap.LiveSwapAllowed));
        }
    }

    private void StopRetrying()
    {
        // Clears the retry schedule and the reload request, then removes the Idling fallback if it
        // was subscribed.
        _retries.Cancel();
        _notices.CancelReload();
        if (_waitingOnIdle is { } application)
        {
            application.Idling -= RetryReloadOnIdle;
            _waitingOnIdle = null;
        }
    }

    /// <summary>
    /// Only Ready lets the caller proceed. For example, Stop from an API-context caller stops
    /// retrying and returns false; the same step from RequestReloadNow only returns false.
    /// </summary>
    private bool ContinueReload(ReloadRetryStep step, bool inApiContext = true)
    {
        // The retries are used up. The fallback stops scheduling and records the expected
        // state rather than leaving the user with a notice that does not match the staged
        // update on disk.
        if (step == ReloadRetryStep.RestartRequired)
        {
            _logger?.Warning("[loader] Reload now could not finish; the staged update applies when Revit restarts");
            Show(_notices.DeferReloadUntilRestart());
        }
        // An API-context caller also unsubscribes the idle fallback once the request is over.
        if (inApiContext && step is ReloadRetryStep.Stop or ReloadRetryStep.RestartRequired)
        {
            StopRetrying();
        }
        return step == ReloadRetryStep.Ready;
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "The bounded idle fallback is best effort and keeps its notice unchanged on a secondary failure.")]
    private void RetryReloadOnIdle(object? sender, IdlingEventArgs args)
    {
        RevalidatePendingPayload();
        // The schedule compares the current target's manifest hash, which may be null when the
        // target was cleared.
        var step = _retries.OnIdle(_notices.PayloadToReload?.ManifestSha256);
        if (ContinueReload(step))
        {
            RaiseReloadNow(inApiContext: true);
        }
    }

    private void RevalidatePendingPayload()
    {
        if (_shuttingDown || _notices.PendingPayload is not { } pending)
        {
            return;
        }
        // Asks the host whether the pending payload's manifest hash is still its current payload,
        // and shows any resulting notice.
        Show(_notices.RevalidatePendingPayload(_payloadHost?.IsCurrentPayload(pending.ManifestSha256) ?? false));
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "A failed event raise must keep the notice and retry state machine recoverable.")]
    private void RaiseReloadNow(bool inApiContext)
    {
        ReloadRaiseAnswer answer;
        try
        {
            // A missing event yields null and maps to Denied, as does any exception from Raise.
            var request = _reloadNow?.Raise();
            answer = request switch
            {
                ExternalEventRequest.Accepted => ReloadRaiseAnswer.Accepted,
                ExternalEventRequest.Pending => ReloadRaiseAnswer.Pending,
                ExternalEventRequest.TimedOut => ReloadRaiseAnswer.TimedOut,
                _ => ReloadRaiseAnswer.Denied,
            };
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "[loader] Reload now could not raise its external event");
            answer = ReloadRaiseAnswer.Denied;
        }
        if (answer is ReloadRaiseAnswer.Denied or ReloadRaiseAnswer.TimedOut)
        {
            _logger?.Warning("[loader] Reload now external event was not queued ({Answer})", answer);
        }
        // The schedule turns the raise answer into the next step; a Denied or TimedOut answer may
        // end the request.
        ContinueReload(_retries.AfterRaise(answer), inApiContext);
    }

    // The handler behind the Reload now external event.
    private sealed class ReloadNowHandler(LoaderApp loader) : IExternalEventHandler
    {
        /// <summary>
        /// Revit calls Execute in its API context, which is where ReloadNow runs.
        /// </summary>
        public void Execute(UIApplication app) => loader.ReloadNow(app);
        public string GetName() => "Lanlafen AI: Reload now";
    }
}
