using System.Collections.Concurrent;
using System.Net.Http;
using RevitAddin.Core;
using RevitAddin.Update;
using UpdateOutcome = RevitAddin.Update.UpdateOutcome;
using Serilog;

namespace RevitAddin.Loader;

/// <summary>
/// The loader's implementation of <see cref="IPayloadHost"/>. It exposes the loader's event hub,
/// ribbon and pane to the payload, and answers payload offers: the updater stages a trusted offer,
/// and when the staging store has no trust the offer is skipped with the reason.
/// </summary>
internal sealed class PayloadHost : IPayloadHost
{
    /// <summary>
    /// Applied as the HttpClient timeout of every per-service client, so it bounds each archive
    /// fetch even though the updater is handed CancellationToken.None.
    /// </summary>
    private static readonly TimeSpan PayloadFetchTimeout = TimeSpan.FromMinutes(2);

    private readonly RevitEventHub _events;
    private readonly LoaderRibbon _ribbon;
    private readonly LoaderPane _pane;
    private readonly PayloadUpdater? _updater;
    private readonly InstallerUrlResolver _installerUrls;
    private readonly string? _installedEdition;
    private readonly string? _updatesDisabledBecause;
    private readonly string _userAgent;
    /// <summary>
    /// One client per service address, created on the first offer from that service and reused for
    /// every later one, so all of them share the same timeout and User-Agent.
    /// </summary>
    private readonly ConcurrentDictionary<Uri, HttpClient> _clientsByService = new();
    private readonly PayloadOfferOrder _offerOrder = new();
    private readonly Func<RunningPayload?> _running;
    private readonly Action<long, PayloadOffer, UpdateOutcome> _answered;
    private readonly PayloadOfferDelivery _offerDelivery;

    public PayloadHost(
        RevitEventHub events,
        LoaderRibbon ribbon,
        LoaderPane pane,
        ILogger logger,
        string installDirectory,
        string revitVersion,
        UpdateSettings updates,
        Func<RunningPayload?> running,
        Action<long, PayloadOffer, UpdateOutcome> answered)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _ribbon = ribbon ?? throw new ArgumentNullException(nameof(ribbon));
        _pane = pane ?? throw new ArgumentNullException(nameof(pane));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Empty and whitespace-only values are rejected as well as null.
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(revitVersion);
        ArgumentNullException.ThrowIfNull(updates);
        InstallDirectory = installDirectory;
        RevitVersion = revitVersion;
        _running = running ?? throw new ArgumentNullException(nameof(running));
        _answered = answered ?? throw new ArgumentNullException(nameof(answered));

        // One User-Agent for this loader's every HTTP request - the archive fetch and the
        // installer-link resolution alike - built the one way the payloads' clients build theirs,
        // so a local control plane tells real loaders from stray HTTP and every request stays
        // tagged with its origin even during a bounded rollout.
        var loaderVersion = typeof(LoaderApp).Assembly.GetName().Version?.ToString() ?? "unknown";
        _userAgent = ClientIdentity.BuildUserAgent(loaderVersion, revitVersion, updates.VerifierMode);
        _installerUrls = updates.InstallerUrls ?? new InstallerUrlResolver(_userAgent);
        _installedEdition = updates.InstalledEdition;
        _updatesDisabledBecause = updates.WhyNoTrust;
        _offerDelivery = new PayloadOfferDelivery(_offerOrder);

        // Null with a reason when the staging store has no trust (no credential, a local control
        // plane not opted into): offers are then skipped, and the outcome says so in the loader's
        // log instead of pretending an update is being checked.
        _updater = updates.Trust is { } trust
            ? new PayloadUpdater(
                updates.Store,
                trust,
                updates.Target,
                LoaderApiVersion.Current,
                updates.Flags,
                OpenSource,
                _offerOrder)
            : null;
    }

    /// <inheritdoc />
    public IRevitEvents Events => _events;

    /// <inheritdoc />
    public IRibbonHost Ribbon => _ribbon;

    /// <inheritdoc />
    public IPaneHost Pane => _pane;

    /// <inheritdoc />
    public ILogger Logger { get; }

    /// <inheritdoc />
    public string InstallDirectory { get; }

    /// <inheritdoc />
    public string RevitVersion { get; }

    /// <inheritdoc />
    /// <remarks>
    /// The manifest sha of the running payload, or null when no payload runs or it has none.
    /// </remarks>
    public string? RunningPayloadSha256 => _running() is { ManifestSha256: { } sha } ? sha : null;

    /// <inheritdoc />
    public bool IsCurrentOffer(long sequence) => _offerOrder.IsCurrentOffer(sequence);

    /// <inheritdoc />
    public bool IsCurrentPayload(string manifestSha) => _offerOrder.IsCurrentPayload(manifestSha);

    /// <inheritdoc />
    /// <remarks>
    /// Fire-and-continue: the update runs on a background thread so no Revit idle callback waits
    /// on it, and the outcome is logged. A transport failure is contained entirely, so the running
    /// payload keeps answering - a failed update never takes the running add-in with it - and the
    /// next grants frame offers the payload again.
    /// </remarks>
    public void OfferPayload(PayloadOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        // Registered on the caller's thread before any background work starts, so sequence order
        // follows the order offers arrive, and a later registration supersedes this one.
        var sequence = _offerDelivery.Register(offer);
        // The task is not awaited. AnswerAsync catches every exception itself, including a
        // throwing display delegate, so none reaches the caller.
        _ = Task.Run(() => AnswerAsync(offer, sequence));
    }

    private async Task AnswerAsync(PayloadOffer offer, long sequence)
    {
        var sha = offer.ServedPayloadSha256;
        UpdateOutcome outcome;
        try
        {
            // ConfigureAwait(false) keeps the rest of the answer on the thread pool rather than on
            // any captured context.
            outcome = await OfferAsync(offer, sequence).ConfigureAwait(false);
            // Refusals and outcomes that need a new loader are logged at Warning.
            Logger.Write(
                outcome is UpdateOutcome.Refused or UpdateOutcome.NeedsNewLoader
                    ? Serilog.Events.LogEventLevel.Warning
                    : Serilog.Events.LogEventLevel.Information,
                "[loader] payload offer {Sha}: {Reason}", sha, outcome.Reason);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or OperationCanceledException
                or System.IO.IOException or UnauthorizedAccessException)
        {
            Logger.Warning(ex,
                "[loader] payload offer {Sha} from {Service} could not be answered; the next grants frame offers it again",
                sha, offer.Service);
            outcome = new UpdateOutcome.Unanswered(
                $"Payload offer {sha} could not be answered ({ex.GetType().Name}: {ex.Message}); the next grants frame offers it again.");
        }
        catch (Exception ex)
        {
            // The update must never take the running add-in with it: a failure here is contained
            // like any other transport failure.
            Logger.Error(ex, "[loader] payload offer {Sha} from {Service} failed", sha, offer.Service);
            outcome = new UpdateOutcome.Unanswered(
                $"Payload offer {sha} failed ({ex.GetType().Name}: {ex.Message}).");
        }

        // Resolve the clickable installer link here, only where the outcome needs it: the lookup
        // is network work this loader performs only when the client is behind.
        if (NeedsInstallerLink(offer, outcome))
        {
            // Stays null when the resolver throws, and null is what the log and the delivered
            // offer treat as the generic fallback.
            string? resolvedUrl = null;
            try
            {
                resolvedUrl = await _installerUrls
                    .ResolveAsync(offer.ClientUpdateUrl, _installedEdition)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The outcome is still the frame's own verdict; only the link falls back.
                Logger.Warning(ex, "[loader] could not resolve the installer link; falling back to generic notice");
            }
            // Logged only when the resolved link differs from the offered one.
            if (!string.Equals(resolvedUrl, offer.ClientUpdateUrl, StringComparison.Ordinal))
            {
                Logger.Information(
                    "[loader] installer link resolved to {ResolvedUrl} (offered: {OfferedUrl}, edition: {Edition})",
                    resolvedUrl ?? "none (generic fallback)", offer.ClientUpdateUrl ?? "none", _installedEdition ?? "unknown");
            }
            // The offer is rewritten even when resolvedUrl is null, so the delivered offer carries
            // the resolved link or none, never the raw offered one.
            offer = offer with { ClientUpdateUrl = resolvedUrl };
            if (outcome is UpdateOutcome.NeedsNewLoader needs)
            {
                // Only NeedsNewLoader carries a link of its own. Other outcomes are left
                // unchanged, and the link travels on the offer.
                outcome = needs with { ClientUpdateUrl = resolvedUrl };
            }
        }

        // A newer offer may have arrived while this one was answered; the outcome of a superseded
        // offer is then dropped rather than shown.
        try
        {
            // The sequence taken at registration decides whether this outcome is still current.
            // _answered is only ever invoked through TryDeliver.
            if (!_offerDelivery.TryDeliver(sequence, offer, outcome, _answered))
            {
                Logger.Information(
                    "[loader] ignoring superseded payload offer {Sha} (sequence {Sequence}); a newer offer already arrived",
                    sha, sequence);
            }
        }
        catch (Exception ex)
        {
            // A throwing display delegate is contained like a throwing update, and logged.
            Logger.Error(ex, "[loader] payload offer {Sha}: its outcome could not be shown ({Reason})", sha, outcome.Reason);
        }
    }

    /// <summary>
    /// The running check comes first, so an offer that arrives before any payload runs is
    /// Unanswered rather than Skipped, even with updates disabled.
    /// </summary>
    private Task<UpdateOutcome> OfferAsync(PayloadOffer offer, long sequence)
    {
        // No running identity to compare the served manifest against - nothing loaded yet, so the
        // payload is not staged.
        if (_running() is not { } running)
        {
            return Task.FromResult<UpdateOutcome>(new UpdateOutcome.Unanswered(
                $"Payload offer {offer.ServedPayloadSha256} arrived while no payload runs; there is nothing to compare it with."));
        }

        // Trust, target and capability gates are all enforced by the updater.
        if (_updater is not null)
        {
            // No cancellation here; the per-service HttpClient timeout is what bounds the fetch.
            return _updater.OfferAsync(offer, running, CancellationToken.None, sequence);
        }

        return Task.FromResult<UpdateOutcome>(new UpdateOutcome.Skipped(
            "Updates are disabled for this session: " + _updatesDisabledBecause));
    }

    /// <summary>
    /// For example, a wire schema mismatch with a Refused outcome needs the link, but the same
    /// mismatch with Staged does not. NeedsNewLoader needs it whatever the flag says.
    /// </summary>
    private static bool NeedsInstallerLink(PayloadOffer offer, UpdateOutcome outcome)
        => outcome is UpdateOutcome.NeedsNewLoader
            || (offer.WireSchemaMismatch && outcome is not UpdateOutcome.Staged);

    /// <summary>
    /// Handed to the updater as its source factory. Each call wraps the client shared for that
    /// service with this offer's own session token.
    /// </summary>
    private PayloadClient OpenSource(PayloadOffer offer)
        => new(_clientsByService.GetOrAdd(offer.Service, CreateClient), offer.SessionToken);

    private HttpClient CreateClient(Uri service)
    {
        // BaseAddress is the offer's service, so request paths inside PayloadClient resolve
        // against it.
        var client = new HttpClient { BaseAddress = service, Timeout = PayloadFetchTimeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(_userAgent);
        return client;
    }
}

/// <summary>
/// Everything the loader's payload host needs that is not per-payload: the staging store and its
/// trust (skip-with-reason when absent), the update flags, verifier mode and target, and the
/// installer-link settings.
/// </summary>
internal sealed record UpdateSettings(
    PayloadStore Store,
    AddinUpdateTrust? Trust,
    string? WhyNoTrust,
    AddinUpdateFlags Flags,
    bool VerifierMode,
    LoaderTarget Target,
    // The edition the installer link is resolved against; null when unknown.
    string? InstalledEdition = null,
    // The resolver the host uses; created there when absent (the production path) and supplied
    // when a test wants to observe or substitute the network half.
    InstallerUrlResolver? InstallerUrls = null);
