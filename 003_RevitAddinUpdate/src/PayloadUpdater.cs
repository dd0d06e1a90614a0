using System.Text;

namespace RevitAddin.Update;

/// <summary>
/// The addin's updater: takes the payload offer the transport protocol granted, parses the
/// manifest the offer names, decides, downloads exactly the missing blobs, verifies, and stages.
///
/// <para>
/// Every early outcome is an <see cref="UpdateOutcome"/> value rather than a throw. The
/// outcome's <see cref="UpdateOutcome.Quarantined"/> flag tells the caller when a payload was
/// skipped for having failed before.
/// </para>
/// </summary>
public sealed class PayloadUpdater
{
    private readonly PayloadStore _store;
    private readonly AddinUpdateTrust _trust;
    private readonly LoaderTarget _loader;
    private readonly LoaderApiVersion _loaderApiVersion;
    private readonly AddinUpdateFlags _flags;
    private readonly Func<PayloadOffer, IPayloadSource> _openSource;
    private readonly PayloadOfferOrder _offerOrder;

    /// <summary>
    /// Publications and withdrawals are compare-and-publish; downloading stays concurrent.
    /// </summary>
    private readonly object _commitLock = new();

    /// <summary>
    /// Every payload with a download in progress, shared by the offers that want it.
    /// </summary>
    private readonly Dictionary<DownloadRequest, SharedDownload> _inFlight = new();

    public PayloadUpdater(
        PayloadStore store,
        AddinUpdateTrust trust,
        LoaderTarget loader,
        LoaderApiVersion loaderApiVersion,
        AddinUpdateFlags flags,
        Func<PayloadOffer, IPayloadSource> openSource,
        PayloadOfferOrder? offerOrder = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _trust = trust ?? throw new ArgumentNullException(nameof(trust));
        // Tfm is compared with every manifest's Tfm, so a blank one is rejected here rather than
        // failing each match.
        ArgumentException.ThrowIfNullOrWhiteSpace(loader.Tfm, nameof(loader));
        _loader = loader;
        _loaderApiVersion = loaderApiVersion;
        _flags = flags;
        _openSource = openSource ?? throw new ArgumentNullException(nameof(openSource));
        _offerOrder = offerOrder ?? new PayloadOfferOrder();
    }

    /// <summary>
    /// Runs one payload offer: answer it from local state, or download, verify, and stage the
    /// newer payload it names.
    /// </summary>
    /// <param name="offer">
    /// The payload offer the transport protocol granted. Its
    /// <see cref="PayloadOffer.ServedPayloadSha256"/> is the payload the server serves the Revit
    /// this add-in runs inside.
    /// </param>
    /// <param name="running">
    /// The payload actually running this session.
    /// </param>
    /// <remarks>
    /// A missing payload sha answers UpToDate, an unsafe one is refused, and a quarantined one
    /// is skipped without a fetch.
    /// <paramref name="sequence"/> is the host's server-order number for this offer
    /// (<see cref="PayloadOfferOrder"/>); an offer superseded by a later one is skipped.
    /// </remarks>
    public async Task<UpdateOutcome> OfferAsync(
        PayloadOffer offer,
        RunningPayload running,
        CancellationToken ct,
        long? sequence = null)
    {
        ArgumentNullException.ThrowIfNull(offer);
        RequireWellFormed(running);
        ct.ThrowIfCancellationRequested();
        // The offer is registered before the flag check. An offer counts in the server order even
        // when it then fetches nothing.
        var arrived = _offerOrder.Register(offer.ServedPayloadSha256, sequence);

        if (!_flags.UpdatesEnabled)
        {
            // Before either the empty-offer branch or the refusal of an unusable sha: an off
            // installation fetches nothing and stages nothing.
            return new UpdateOutcome.Skipped(
                "Updates are off (FENNORA_ADDIN_UPDATES); nothing is fetched or staged.");
        }

        var servedSha = offer.ServedPayloadSha256;
        if (servedSha is null)
        {
            // WithdrawSupersededStage must run under the publication lock.
            lock (_commitLock)
            {
                return new UpdateOutcome.UpToDate(
                    "The server serves no payload for this Revit." +
                    WithdrawSupersededStage(arrived, running));
            }
        }

        // The local answers need no fetch and no manifest; a withdrawal of a staged update
        // happens in the same critical section as the publication it follows.
        string withdrawal;
        lock (_commitLock)
        {
            // If a later offer was registered after this one arrived, this one must not act.
            if (!_offerOrder.IsLatestOffer(arrived, servedSha))
            {
                return Superseded(servedSha);
            }

            var answered = AnswerFromLocalState(servedSha, running);
            // An UpToDate answer has already gone through AcceptWhatRuns, which withdraws any
            // other staged payload. The extra withdrawal is for the other answers and for the
            // download path. It is computed before any fetch starts.
            withdrawal = answered is UpdateOutcome.UpToDate
                ? string.Empty
                : WithdrawSupersededStage(arrived, running);
            if (answered is not null)
            {
                return FinishOutcome(arrived, servedSha, running, answered, withdrawal);
            }
        }

        var shared = await ShareDownloadAsync(offer, servedSha, running, ct).ConfigureAwait(false);
        return FinishOutcome(arrived, servedSha, running, shared, withdrawal);
    }

    private static void RequireWellFormed(RunningPayload running)
    {
        ArgumentNullException.ThrowIfNull(running);

        // A running sha that is not 64 lowercase hex characters is refused at the seam rather
        // than inside a publication.
        if (running.ManifestSha256 is { } senderSha && !LowercaseHex.IsSha256(senderSha))
        {
            // 64 lowercase hex characters is the hex form of a SHA-256 digest.
            throw new ArgumentException(
                $"The running payload's manifest sha '{senderSha}' is not " +
                $"{64} lowercase hex characters.", nameof(running));
        }
    }

    /// <summary>
    /// The outcome this client can give the served payload without fetching it: the running
    /// payload, a malformed sha it refuses, or a quarantined sha it skips. Null when the payload
    /// must be downloaded.
    /// </summary>
    private UpdateOutcome? AnswerFromLocalState(string servedSha, RunningPayload running)
    {
        // The running sha was checked as 64 lowercase hex on entry. A match here therefore implies
        // a well-formed served sha, so this test may come before the format check.
        if (string.Equals(servedSha, running.ManifestSha256, StringComparison.Ordinal))
        {
            // Accepting the running payload raises the floor and may withdraw a stage, which is a
            // publication. It needs the same authorization as staging.
            if (!_offerOrder.TryAuthorizePublication(servedSha))
            {
                return Superseded(servedSha);
            }
            // The manifest is never fetched on this path, so no newer floor is known to raise.
            return new UpdateOutcome.UpToDate(
                $"Running payload {servedSha} ('{running.Label}') is the one the server serves." +
                AcceptWhatRuns(running, securityFloor: 0));
        }

        if (!LowercaseHex.IsSha256(servedSha))
        {
            return new UpdateOutcome.Refused(
                $"The server offered '{servedSha}' as its payload sha, which is not " +
                $"{64} lowercase hex characters; refusing it.");
        }

        // The format check comes first, so a malformed sha never reaches the quarantine lookup.
        return _store.IsQuarantined(servedSha)
            ? new UpdateOutcome.Skipped(
                $"Payload {servedSha} is quarantined — it failed to start here before — and is " +
                $"never staged again.") { Quarantined = true }
            : null;
    }

    /// <summary>
    /// Accepts the payload that runs: raises the security floor to what it carries, and
    /// withdraws any other payload staged for this loader. Returns the suffix for the outcome's
    /// reason; empty when nothing else was staged.
    /// </summary>
    private string AcceptWhatRuns(RunningPayload running, long securityFloor)
    {
        lock (_commitLock)
        {
            // Raise the floor before anything acts on this payload.
            _store.RaiseSecurityFloor(securityFloor);

            var staged = _store.ReadActive(_loader);
            if (staged is null ||
                string.Equals(staged, running.ManifestSha256, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return WithdrawStage(staged, running);
        }
    }

    /// <summary>
    /// Fetch one payload's manifest and signature, admit the pair, download the missing blobs,
    /// and stage the payload.
    /// </summary>
    /// <remarks>
    /// A payload that does not admit — a bad or missing signature, a manifest that does not hash
    /// to the served sha, or bytes that do not parse — is refused, never fallen back on.
    /// </remarks>
    private async Task<UpdateOutcome> FetchAndStageAsync(
        PayloadOffer offer,
        string servedSha,
        RunningPayload running,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var source = _openSource(offer);

        var manifestBytes = await source.GetManifestAsync(ct).ConfigureAwait(false);
        var signature = await source.GetSignatureAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        var admission = Admit(offer, servedSha, manifestBytes, signature, running);
        if (admission is Admission.Answered answered)
        {
            return answered.Outcome;
        }

        // Fetch and write the missing blobs outside the lock: the long network part.
        var downloaded = (Admission.Download)admission;
        foreach (var sha in downloaded.Decision.ShasToDownload)
        {
            var bytes = await source.GetBlobAsync(sha, ct).ConfigureAwait(false);
            if (WriteBlob(downloaded.Manifest, sha, bytes) is { } refused)
            {
                return refused;
            }
        }

        // Everything decided so far was decided before the download. Stage re-checks it against
        // the store as it is now.
        return Stage(servedSha, manifestBytes, downloaded, running, ct);
    }

    /// <summary>
    /// Verify a fetched manifest and signature, then decide what to stage and which blobs that
    /// takes.
    /// </summary>
    private Admission Admit(
        PayloadOffer offer,
        string servedSha,
        byte[] manifestBytes,
        byte[]? signature,
        RunningPayload running)
    {
        // The signing key set this build trusts.
        var keys = _trust.SigningKeysSpki;
        var verification = ManifestSignature.Verify(manifestBytes, signature, keys);
        // Verify runs even when there is no signature, so the refusal carries its reason.
        if (signature is not { } present || !verification.IsVerified)
        {
            // Refused, not skipped: falling back would let an on-path attacker silently
            // withhold a safety fix by failing verification.
            return new UpdateOutcome.Refused(
                $"Payload {servedSha}: {verification.Reason}");
        }

        // The signature authenticates exactly these bytes; they must also hash to the sha the
        // offer names, or a different document could stage even though its own signature
        // checks out.
        var actualSha = PayloadVerifier.Sha256Hex(manifestBytes);
        if (!string.Equals(actualSha, servedSha, StringComparison.Ordinal))
        {
            return new UpdateOutcome.Refused(
                $"The server offered payload {servedSha}, but the manifest it served hashes " +
                $"to {actualSha}: it switched payloads between the grants frame and this " +
                "fetch, or the bytes were rewritten on the way; refusing it.");
        }

        PayloadManifest manifest;
        try
        {
            manifest = PayloadManifest.Parse(Encoding.UTF8.GetString(manifestBytes));
        }
        catch (FormatException ex)
        {
            return new UpdateOutcome.Refused(
                $"Payload {servedSha} is signed, but its manifest does not parse: {ex.Message}");
        }

        // The installed build runs this very commit for this loader: nothing to download, only
        // the running payload to accept.
        if (running.ManifestSha256 is null &&
            string.Equals(manifest.SourceCommit, running.SourceCommit, StringComparison.Ordinal) &&
            string.Equals(manifest.Tfm, _loader.Tfm, StringComparison.Ordinal) &&
            manifest.RevitYears.Contains(_loader.RevitYear))
        {
            lock (_commitLock)
            {
                if (!_offerOrder.TryAuthorizePublication(servedSha))
                {
                    return Superseded(servedSha);
                }

                return new UpdateOutcome.UpToDate(
                    $"The installed build is this commit ({manifest.SourceCommit}); payload " +
                    $"'{manifest.PayloadLabel}' is what already runs." +
                    AcceptWhatRuns(running, manifest.SecurityFloor));
            }
        }

        return Decide(offer, servedSha, manifest, signature, running);
    }

    /// <summary>
    /// Verify the parsed manifest against the local store and turn the update decision into an
    /// admission.
    /// </summary>
    private Admission Decide(
        PayloadOffer offer,
        string servedSha,
        PayloadManifest manifest,
        byte[]? signature,
        RunningPayload running)
    {
        var verified = PayloadVerifier.Verify(manifest, _store.OpenBlob);

        UpdateDecision decision;
        try
        {
            decision = UpdateDecision.Decide(
                running.ManifestSha256,
                servedSha,
                manifest,
                _loaderApiVersion,
                _loader,
                _store.SecurityFloor,
                _flags,
                verified);
        }
        catch (InvalidOperationException ex) when (
            verified.Status == PayloadVerificationStatus.Mismatch)
        {
            // A blob that exists with the wrong bytes: refused, and the bad blob discarded so
            // the next attempt can fetch it fresh.
            return new UpdateOutcome.Refused(
                $"Payload '{manifest.PayloadLabel}': {ex.Message} {DiscardBlob(verified.ExpectedSha256)}");
        }

        switch (decision.Action)
        {
            case UpdateAction.Download:
                return new Admission.Download(manifest, decision, signature);

            case UpdateAction.BlockedLoaderTooOld:
                return new UpdateOutcome.NeedsNewLoader(
                    decision.Reason,
                    decision.RequiredLoaderApiVersion,
                    offer.ClientUpdateUrl);

            case UpdateAction.UpToDate:
                return new UpdateOutcome.UpToDate(decision.Reason);

            case UpdateAction.SkippedUpdatesDisabled:
                return new UpdateOutcome.Skipped(decision.Reason);

            case UpdateAction.BlockedRollback:
            case UpdateAction.BlockedVerification:
            default:
                // Every other action is a refusal.
                return new UpdateOutcome.Refused(decision.Reason);
        }
    }

    /// <summary>
    /// Removes blob <i>sha256</i> after a mismatch, returning what the refusal reason should say
    /// about it. A failed discard must not escape as an exception.
    /// </summary>
    /// <remarks>
    /// Only an I/O or permission refusal is caught.
    /// </remarks>
    private string DiscardBlob(string sha256)
    {
        try
        {
            _store.DeleteBlob(sha256);
            return $"Blob {sha256} was discarded; the next offer fetches it afresh.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The wrong blob stays in the store, so each later verification meets the same
            // mismatch.
            return $"Blob {sha256} could not be discarded ({ex.Message}); every offer is " +
                "refused until it can be.";
        }
    }

    /// <summary>
    /// The lock-free part of staging: write one content-addressed blob. Concurrent stagers write
    /// the same immutable bytes under the same name, so no lock is needed.
    /// </summary>
    private UpdateOutcome.Refused? WriteBlob(PayloadManifest manifest, string sha256, byte[] bytes)
    {
        try
        {
            _store.WriteBlob(sha256, bytes);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a refusal. Other store failures propagate and
            // fault the shared download.
            return new UpdateOutcome.Refused($"Payload '{manifest.PayloadLabel}': {ex.Message}");
        }
    }

    /// <summary>
    /// Publish a verified payload under the store lock: re-run the quarantine check,
    /// verification, and decision against fresh state, and publish only if this offer is still
    /// authorized to.
    /// </summary>
    private UpdateOutcome Stage(
        string servedSha,
        byte[] manifestBytes,
        Admission.Download download,
        RunningPayload running,
        CancellationToken ct)
    {
        var manifest = download.Manifest;

        lock (_commitLock)
        {
            // Waiting for the lock can take long, so cancellation is checked again once it is
            // held.
            ct.ThrowIfCancellationRequested();

            if (_store.IsQuarantined(servedSha))
            {
                // Quarantined while this stager was downloading: never stage it.
                return new UpdateOutcome.Skipped(
                    $"Payload {servedSha} was quarantined while it downloaded; it is not " +
                    "staged.") { Quarantined = true };
            }

            // Another stager's garbage collection may have swept a blob between this stager's
            // write and this verification. That is a race, not a break: skip the offer and let
            // the next one fetch the blob again.
            var verified = PayloadVerifier.Verify(manifest, _store.OpenBlob);
            if (verified.Status == PayloadVerificationStatus.MissingBlob)
            {
                return new UpdateOutcome.Skipped(
                    $"Payload '{manifest.PayloadLabel}' lost a blob while it downloaded — " +
                    $"another stager's garbage collection: {verified.Reason} It is fetched " +
                    "again at the next offer.");
            }

            if (!verified.IsVerified)
            {
                return new UpdateOutcome.Refused(
                    $"Payload '{manifest.PayloadLabel}' did not verify after download: " +
                    verified.Reason);
            }

            var decision = UpdateDecision.Decide(
                runningPayloadHash: null,
                servedPayloadHash: servedSha,
                manifest,
                _loaderApiVersion,
                _loader,
                _store.SecurityFloor,
                _flags,
                verified);

            // Anything but Download is refused here: Stage never publishes otherwise.
            if (decision.Action != UpdateAction.Download)
            {
                return new UpdateOutcome.Refused(decision.Reason);
            }

            // This is the last cancellation check. Past the authorization below, the manifest,
            // floor and pointer are written without interruption.
            ct.ThrowIfCancellationRequested();

            // A later offer may have been registered while this payload downloaded.
            if (!_offerOrder.TryAuthorizePublication(servedSha))
            {
                return Superseded(servedSha);
            }

            // The manifest and signature are saved before the pointer moves, so the active pointer
            // never names a manifest that is not in the store.
            _store.SaveManifest(servedSha, manifestBytes, download.Signature);

            // The floor is raised before the repoint.
            _store.RaiseSecurityFloor(manifest.SecurityFloor);
            _store.WriteActive(_loader, servedSha);

            // This sweep runs under the lock, after the repoint. It is what can remove a blob
            // another stager wrote but has not yet verified, hence the MissingBlob skip above.
            _store.CollectGarbage(running.ManifestSha256);
        }

        // Built outside the lock; the publication is already complete.
        return new UpdateOutcome.Staged(
            $"{download.Decision.Reason} Staged as the active payload for {_loader}.",
            VerifiedPayload.FromStore(_store, servedSha, manifest),
            download.Decision.ApplyAtNextStart);
    }

    private static UpdateOutcome.Skipped Superseded(string servedSha)
    {
        return new UpdateOutcome.Skipped(
            $"Payload {servedSha} was superseded by a later offer; it is not staged.");
    }

    /// <summary>
    /// Joins an existing download for the same request, or starts one.
    /// </summary>
    /// <remarks>
    /// Every waiter subscribes before it waits; the last subscriber to leave cancels a download
    /// that has not finished.
    /// </remarks>
    private async Task<UpdateOutcome> ShareDownloadAsync(
        PayloadOffer offer,
        string servedSha,
        RunningPayload running,
        CancellationToken ct)
    {
        // The session token is part of the key, so two offers share a download only under the same
        // token.
        var request = new DownloadRequest(servedSha, offer.Service, offer.SessionToken);
        SharedDownload download;
        bool leader;

        lock (_commitLock)
        {
            leader = !_inFlight.TryGetValue(request, out var existing);
            download = existing ?? new SharedDownload();
            if (leader)
            {
                _inFlight.Add(request, download);
            }

            // The subscriber is counted in the same critical section as the lookup. A download
            // found here cannot be cancelled before this waiter joins it.
            download.Subscribers++;
        }

        var released = 0;

        void Release()
        {
            // Runs once, whether from cancellation or from the waiter finishing.
            if (Interlocked.Exchange(ref released, 1) != 0)
            {
                return;
            }

            lock (_commitLock)
            {
                download.Subscribers--;
                // Cancel runs only while the outcome is unset. The finally in
                // CompleteDownloadAsync sets the outcome before it disposes the source, under this
                // same lock, so Cancel never reaches a disposed source. The entry is removed first
                // so a new offer starts a fresh download instead of joining a cancelled one.
                if (download.Subscribers == 0 && !download.Outcome.Task.IsCompleted)
                {
                    RemoveDownload(request, download);
                    download.Cancellation.Cancel();
                }
            }
        }

        using var registration = ct.Register(Release);

        // The leader starts the shared fetch without awaiting it, on the download's own token
        // rather than ct. One waiter's cancellation therefore never stops a fetch that others
        // still wait on. Its result and failure reach every waiter through Outcome.
        _ = leader ? CompleteDownloadAsync(request, download, offer, running) : Task.CompletedTask;
        try
        {
            // WaitAsync lets this waiter leave on its own cancellation while the download goes on
            // for the rest.
            return await download.Outcome.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            Release();
        }
    }

    private async Task CompleteDownloadAsync(
        DownloadRequest request,
        SharedDownload download,
        PayloadOffer offer,
        RunningPayload running)
    {
        try
        {
            // A payload that is already active for this loader needs no fetch.
            var resultOutcome = string.Equals(
                _store.ReadActive(_loader),
                request.Sha,
                StringComparison.Ordinal)
                ? new UpdateOutcome.Skipped(
                    $"Payload {request.Sha} is already staged for {_loader}.")
                { AlreadyStaged = true }
                : await FetchAndStageAsync(
                    offer,
                    request.Sha,
                    running,
                    download.Cancellation.Token).ConfigureAwait(false);
            download.Outcome.TrySetResult(resultOutcome);
        }
        catch (OperationCanceledException ex)
        {
            download.Outcome.TrySetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            download.Outcome.TrySetException(ex);

            // Observe the exception so it is not reported as unobserved when no waiter is left.
            _ = download.Outcome.Task.Exception;
        }
        finally
        {
            lock (_commitLock)
            {
                RemoveDownload(request, download);
                // Disposed under the lock, after the outcome is set. See the IsCompleted check in
                // Release.
                download.Cancellation.Dispose();
            }
        }
    }

    private void RemoveDownload(DownloadRequest request, SharedDownload download)
    {
        // Removes the entry only if it is still this download. After a last-subscriber cancel, a
        // newer SharedDownload may hold the same key, and this download's finally must not evict
        // it.
        if (_inFlight.TryGetValue(request, out var current) && ReferenceEquals(current, download))
        {
            _inFlight.Remove(request);
        }
    }

    /// <summary>
    /// Withdraws a staged payload other than the running one, when the offer order authorizes
    /// it, and points the loader back at the running payload. Returns the suffix for the
    /// outcome's reason; empty when nothing was withdrawn.
    /// </summary>
    /// <remarks>
    /// Call at the publication lock.
    /// </remarks>
    private string WithdrawSupersededStage(long sequence, RunningPayload running)
    {
        var staged = _store.ReadActive(_loader);
        return staged is not null
            && !string.Equals(staged, running.ManifestSha256, StringComparison.Ordinal)
            && _offerOrder.TryAuthorizeWithdrawal(sequence, staged)
            ? WithdrawStage(staged, running)
            : string.Empty;
    }

    /// <summary>
    /// Move the loader to the payload this session runs, and say which payload stays active.
    /// </summary>
    private string WithdrawStage(string staged, RunningPayload running)
    {
        // A false return is reported as the installed build running at the next start.
        if (!_store.PointActiveAtRunning(_loader, running.ManifestSha256))
        {
            return $" Withdrew staged payload {staged}; the installed build runs at the " +
                "next start.";
        }

        return $" Withdrew staged payload {staged}; {running.ManifestSha256} stays " +
               "active.";
    }

    /// <summary>
    /// Finishes an offer's outcome: appends the withdrawal note, and when the outcome is a
    /// refusal or a quarantine skip, withdraws the served payload if it is the one staged.
    /// </summary>
    private UpdateOutcome FinishOutcome(
        long sequence,
        string servedSha,
        RunningPayload running,
        UpdateOutcome outcome,
        string withdrawal)
    {
        if (withdrawal.Length > 0)
        {
            outcome = outcome with { Reason = outcome.Reason + withdrawal };
        }

        // Only a refusal or a quarantine skip withdraws the served payload. Superseded and other
        // skips leave the stage as it is.
        var skippedQuarantined = outcome is UpdateOutcome.Skipped
        {
            Quarantined: true
        };
        var refused = outcome is UpdateOutcome.Refused;
        if (!refused && !skippedQuarantined)
        {
            return outcome;
        }

        // The sha and the pointer are read under the same lock Stage committed them under.
        lock (_commitLock)
        {
            // The served payload is withdrawn only when the offer order allows it, it is the
            // active one, and it is not the one running now.
            if (_offerOrder.RefusePublication(sequence, servedSha) &&
                string.Equals(_store.ReadActive(_loader), servedSha, StringComparison.Ordinal) &&
                !string.Equals(servedSha, running.ManifestSha256, StringComparison.Ordinal))
            {
                outcome = outcome with
                {
                    Reason = outcome.Reason + WithdrawStage(servedSha, running),
                };
            }
        }

        return outcome;
    }

    /// <summary>
    /// One download in progress, joinable by later offers for the same request.
    /// </summary>
    private sealed class SharedDownload
    {
        public CancellationTokenSource Cancellation { get; } = new();
        public TaskCompletionSource<UpdateOutcome> Outcome { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        public int Subscribers { get; set; }
    }

    /// <summary>
    /// Joinable download key: the payload, its offer address, and that offer's session token,
    /// so an offer never shares a download made under another session's token.
    /// </summary>
    /// <remarks>
    /// Updates off never keys requests: it is a verdict, not a download.
    /// </remarks>
    private readonly record struct DownloadRequest(string Sha, Uri Service, string SessionToken);

    /// <summary>
    /// The admitted manifest's two possible verdicts: an <see cref="Answered"/> outcome, or a
    /// <see cref="Download"/> carrying the authenticated manifest and the decision that licenses
    /// fetching it.
    /// </summary>
    private abstract record Admission
    {
        private Admission()
        {
        }

        public sealed record Answered(UpdateOutcome Outcome) : Admission;

        public sealed record Download(
            PayloadManifest Manifest,
            UpdateDecision Decision,
            byte[]? Signature) : Admission;

        /// <summary>
        /// This lets Admit and Decide return an UpdateOutcome directly as an Answered admission.
        /// </summary>
        public static implicit operator Admission(UpdateOutcome outcome) => new Answered(outcome);
    }
}
