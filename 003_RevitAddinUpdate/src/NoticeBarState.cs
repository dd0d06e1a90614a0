using System;

namespace RevitAddin.Update;

/// <summary>What the notice bar currently shows, as a function of the offers received.
///
/// Kept separate from the view so the decision can be tested on its own, and the view only
/// draws whatever it last handed over.</summary>
public sealed class NoticeBarState
{
    /// <summary>What the last offer said the client must do. It sticks until a later offer
    /// for a different served payload clears it.</summary>
    private UpdateNotice.NeedsInstaller _needsInstaller;

    /// <summary>Which payload's negotiation produced <see cref="_needsInstaller"/>.</summary>
    private string _needsInstallerForSha;

    /// <summary>"Later" put the offer away for this payload.</summary>
    private string _putAwaySha;

    /// <summary>A payload this build cannot use at all: a manifest kind it does not know.
    /// "Later" must not hide it — see <see cref="Later"/>.</summary>
    private bool _wireSchemaMismatch;

    /// <summary>The page to fetch a newer loader from, shown when sync is paused.</summary>
    private string _clientUpdateUrl;

    /// <summary>A swap that is waiting, by the payload it is for.</summary>
    private string _waitingForSha;

    /// <summary>Which payload the user has asked this Revit to switch to.
    /// <c>null</c> until they ask. Only ever set while the swap is possible — see
    /// <see cref="RequestReload"/>.</summary>
    private string _reloadRequestedForSha;

    /// <summary>The payload whose reload is deferred to the next Revit start.</summary>
    private string _restartForSha;

    /// <summary>The payload the notice bar is currently offering. <c>null</c> when there is
    /// nothing to offer: no offer yet, or the server has nothing different.</summary>
    public VerifiedPayload PendingPayload { get; private set; }

    /// <summary>The pending payload, and only while its reload has been asked for.</summary>
    public VerifiedPayload PayloadToReload
    {
        get
        {
            var pending = PendingPayload;
            // Compared by digest, so a request armed for an earlier payload does not carry over to
            // a newer pending one.
            return pending != null && string.Equals(pending.ManifestSha256, _reloadRequestedForSha, StringComparison.Ordinal)
                ? pending
                : null;
        }
    }

    /// <summary>
    /// The customer asked for the change to happen now. Only while the shown card offers a
    /// reload and a change is pending.
    /// </summary>
    /// <returns><c>true</c> when this click is the one that arms the swap.</returns>
    public bool RequestReload()
    {
        // The shown card must be a Ready that offers a reload now, and a payload must be pending.
        // An already-armed request also refuses, so only the first click returns true.
        if (!(_shown is UpdateNotice.Ready ready && ready.OffersReloadNow) ||
            PendingPayload == null || _reloadRequestedForSha != null)
        {
            // A second click is refused too.
            return false;
        }
        _reloadRequestedForSha = PendingPayload.ManifestSha256;
        return true;
    }

    public void CancelReload()
    {
        _reloadRequestedForSha = null;
        // Dropping the request also drops a waiting swap, so a Waiting card cannot outlive the
        // request behind it.
        _waitingForSha = null;
    }

    /// <summary>The customer's answer to offering them a restart: apply it next time Revit
    /// starts. Only for a payload whose reload has been asked for.</summary>
    public UpdateNotice DeferReloadUntilRestart()
    {
        var pending = PayloadToReload;
        if (pending == null)
        {
            return null;
        }
        // Set before CancelReload, which leaves _restartForSha alone, so Desired shows
        // RestartRequired for this payload.
        _restartForSha = pending.ManifestSha256;
        CancelReload();
        // Treated as not live-swappable: the change waits for the next start.
        return Show(Desired(liveSwapAllowed: false));
    }

    /// <summary>
    /// What the bar shows once an offer has been answered. <c>liveSwapAllowed</c> is a
    /// property of the Revit that received it, not of the offer. An answer that arrives when
    /// <c>isCurrent</c> is false returns <c>null</c> and changes nothing.
    /// </summary>
    public UpdateNotice AfterOffer(PayloadOffer offer, UpdateOutcome outcome, bool liveSwapAllowed, bool isCurrent = true)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(outcome);

        // A stale answer returns before any field is touched.
        if (!isCurrent)
        {
            return null;
        }

        // Taken from every current offer, Unanswered included.
        _wireSchemaMismatch = offer.WireSchemaMismatch;
        _clientUpdateUrl = offer.ClientUpdateUrl;
        UpdatePending(offer, outcome);
        if (!liveSwapAllowed)
        {
            // UpdatePending may already have cancelled if the pending payload changed; this also
            // cancels when it did not.
            CancelReload();
        }

        var answered = offer.ServedPayloadSha256;
        // A null served digest leaves the installer notice in place; only an answer naming another
        // payload clears it.
        if (answered != null && !string.Equals(answered, _needsInstallerForSha, StringComparison.Ordinal))
        {
            _needsInstaller = null;
            _needsInstallerForSha = null;
        }

        if (outcome is UpdateOutcome.Unanswered)
        {
            // An installer notice that survived the check above still comes first.
            return Show(Desired(liveSwapAllowed));
        }

        if (offer.ServedPayloadSha256 != null)
        {
            // Recomputed for the payload named: any outcome other than NeedsNewLoader clears it
            // for that payload as well.
            _needsInstaller = outcome is UpdateOutcome.NeedsNewLoader needsLoader
                ? new UpdateNotice.NeedsInstaller(needsLoader.ClientUpdateUrl)
                : null;
            _needsInstallerForSha = _needsInstaller == null ? null : offer.ServedPayloadSha256;
        }

        if (_needsInstaller != null)
        {
            // Nothing to switch to: a request armed a moment ago must not outlive the
            // refusal and fail silently on some later offer.
            CancelReload();
        }

        return Show(Desired(liveSwapAllowed));
    }

    /// <summary>
    /// Whether this Revit can still replace a pending payload, asked afresh. Only ever turning
    /// it off. A current token is a no-op.
    /// </summary>
    public UpdateNotice RevalidatePendingPayload(bool isCurrent)
    {
        // A current token changes nothing. Otherwise the pending payload is dropped, and
        // SetPending drops its reload request and deferred restart with it.
        if (isCurrent || PendingPayload == null)
        {
            return null;
        }

        SetPending(null);
        return Show(Desired(false));
    }

    /// <summary>
    /// Where the answer the server just gave leaves the pending payload. A staged payload
    /// becomes pending; a payload that cannot be picked up (already current, refused,
    /// quarantined) clears it, and any other answer for a different payload clears it too.
    /// </summary>
    private void UpdatePending(PayloadOffer offer, UpdateOutcome outcome)
    {
        var answered = offer.ServedPayloadSha256;
        // An offer that names no payload leaves the pending one as it is.
        if (answered == null)
        {
            return;
        }

        if (outcome is UpdateOutcome.Staged staged)
        {
            SetPending(staged.Payload);
        }
        else if (outcome is UpdateOutcome.UpToDate or UpdateOutcome.Refused ||
                 (outcome is UpdateOutcome.Skipped skipped && skipped.Quarantined))
        {
            // This payload cannot be picked up at all — already current, failed to
            // start, or refused by a rule — so the card must not keep offering it.
            SetPending(null);
        }
        else if (PendingPayload != null && !string.Equals(PendingPayload.ManifestSha256, answered, StringComparison.Ordinal))
        {
            // The server now answers for a different payload than the one pending.
            SetPending(null);
        }
    }

    /// <summary>
    /// What the window shows after its swap has been attempted. A finished, failed or
    /// not-running swap drops the pending payload; a waiting one remembers which payload it
    /// waits for.
    /// </summary>
    public UpdateNotice AfterSwap(UpdateNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);

        if (notice is UpdateNotice.Updated or UpdateNotice.Failed or UpdateNotice.NotRunning)
        {
            SetPending(null);
        }
        else if (notice is UpdateNotice.Waiting)
        {
            // Null when nothing is pending; a null matches no pending payload later.
            _waitingForSha = PendingPayload?.ManifestSha256;
        }

        return Show(notice);
    }

    /// <summary>The window's "Later" button, as state: the card goes away. Nothing when there
    /// is no pending payload, or when this build cannot match the manifest's kinds at all —
    /// no later start changes that, so "later" there would mean "never".</summary>
    public UpdateNotice Later()
    {
        if (PendingPayload == null || _wireSchemaMismatch)
        {
            return null;
        }

        // Hidden by digest, so an offer for a different payload shows again.
        _putAwaySha = PendingPayload.ManifestSha256;
        CancelReload();
        return Show(new UpdateNotice.None());
    }

    /// <summary>
    /// Sets the link on the "not running" card, when that card for the same reason is still
    /// shown; a no-op otherwise.
    /// </summary>
    public UpdateNotice UpdateNotRunningLink(string reason, string clientUpdateUrl)
    {
        if (_shown is not UpdateNotice.NotRunning shown ||
            !string.Equals(shown.Reason, reason, StringComparison.Ordinal))
        {
            return null;
        }

        return Show(shown with { ClientUpdateUrl = clientUpdateUrl });
    }

    /// <summary>
    /// The same offer, judged again now. An idle bar is left alone; a ready or waiting card
    /// is re-evaluated.
    /// </summary>
    public UpdateNotice Refresh(bool liveSwapAllowed)
    {
        if (!liveSwapAllowed)
        {
            // Cancelled even when the card itself is left unchanged below.
            CancelReload();
        }

        if (_shown is not (UpdateNotice.Ready or UpdateNotice.Waiting))
        {
            return null;
        }
        return Show(Desired(liveSwapAllowed));
    }

    /// <summary>
    /// Replaces the pending payload. A different payload drops the reload request and the
    /// deferred restart made for the previous one.
    /// </summary>
    private void SetPending(VerifiedPayload payload)
    {
        // The same digest keeps the request and the deferred restart, even when the payload object
        // is replaced.
        if (!string.Equals(PendingPayload?.ManifestSha256, payload?.ManifestSha256, StringComparison.Ordinal))
        {
            CancelReload();
            _restartForSha = null;
        }
        PendingPayload = payload;
    }

    /// <summary>
    /// What the bar wants to show for the current payload and this Revit: a needed installer
    /// first, then a deferred restart, a waiting swap, a put-away card, and otherwise the offer.
    /// </summary>
    private UpdateNotice Desired(bool liveSwapAllowed)
    {
        // Order matters: an installer notice hides every other card, and a deferred restart
        // outranks waiting, put-away and the offer.
        if (_needsInstaller != null)
        {
            return _needsInstaller;
        }

        var pending = PendingPayload;
        if (pending != null)
        {
            if (string.Equals(pending.ManifestSha256, _restartForSha, StringComparison.Ordinal))
            {
                return new UpdateNotice.RestartRequired(pending.Manifest.PayloadLabel);
            }
            // A waiting swap is shown only while live swaps are allowed; otherwise this falls
            // through to the put-away and Ready checks.
            if (liveSwapAllowed && string.Equals(pending.ManifestSha256, _waitingForSha, StringComparison.Ordinal))
            {
                return new UpdateNotice.Waiting(pending.Manifest.PayloadLabel);
            }
            // A schema mismatch ignores an earlier "Later", in line with Later refusing to put
            // such a payload away.
            if (!_wireSchemaMismatch && string.Equals(pending.ManifestSha256, _putAwaySha, StringComparison.Ordinal))
            {
                return new UpdateNotice.None();
            }
            return new UpdateNotice.Ready(pending.Manifest.PayloadLabel, liveSwapAllowed, _wireSchemaMismatch);
        }

        if (!_wireSchemaMismatch)
        {
            return new UpdateNotice.None();
        }

        // Nothing to swap to, but the build cannot even match what the server offers:
        // the customer still has something to act on (fetching a newer loader).
        return new UpdateNotice.SyncPaused(_clientUpdateUrl);
    }

    private UpdateNotice Show(UpdateNotice notice)
    {
        // Record equality: an equal card, such as a second Ready with the same label and flags,
        // returns null so the view does not redraw.
        if (notice == _shown)
        {
            return null;
        }
        _shown = notice;
        return notice;
    }

    /// <summary>
    /// Starts at None, so a first Desired of None yields null.
    /// </summary>
    private UpdateNotice _shown = new UpdateNotice.None();
}
