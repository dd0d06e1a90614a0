/*
 * Keeps one payload running per session: it starts one at launch and later swaps it live for a
 * verified payload. StartAtLaunch and TrySwap both hold the _changingPayload guard while they
 * work, and both end in Start, which records Current and _currentCandidate. A swap checks that the
 * new payload can run, deactivates the old one, and then records the unload verdict at once or
 * keeps it as UnloadAwaitingProof until RecordUnloadProof arrives; any failed verdict turns live
 * swap off for the rest of the session. When a staged payload fails, it is quarantined only if it
 * loaded, the store's active pointer is moved off it, and the replacements are tried in order,
 * ending in a NotRunning notice and an exception if none starts.
 */
using System;
using System.Collections.Generic;

namespace RevitAddin.Update
{
    /// <summary>
    /// Owns the payload one session runs: what is alive, which change is waiting,
    /// and the unload proof the next swap needs first.
    /// </summary>
    public sealed class PayloadSwap
    {
        /// <summary>
        /// Fixed at construction: _runtime activates and deactivates payloads, _store holds the
        /// active pointer and the quarantine, and _notify receives every user-facing notice.
        /// </summary>
        private readonly IPayloadRuntime _runtime;
        private readonly PayloadStore _store;
        private readonly LoaderTarget _loader;
        private readonly LoaderApiVersion _loaderApiVersion;
        private readonly AddinUpdateFlags _flags;
        private readonly Action<UpdateNotice> _notify;

        /// <summary>
        /// The candidate Current was started from. Swaps compare its manifest SHA with the new
        /// payload's, and it is restarted if the new payload fails.
        /// </summary>
        private PayloadCandidate _currentCandidate;
        /// <summary>
        /// Set while a start or swap applies, so a call that re-enters through the runtime or a
        /// notice gets false from TrySwap or an exception from StartAtLaunch.
        /// </summary>
        private bool _changingPayload;
        /// <summary>
        /// Sticky: once any unload verdict reports not unloaded, LiveSwapAllowed stays false for
        /// the session.
        /// </summary>
        private bool _unloadProofFailed;
        /// <summary>
        /// SHA of the deferred payload already announced, so repeated deferrals of the same payload
        /// send only one Waiting notice.
        /// </summary>
        private string _waitingToSwapIn;

        public PayloadSwap(
            IPayloadRuntime runtime,
            PayloadStore store,
            LoaderTarget loader,
            LoaderApiVersion loaderApiVersion,
            AddinUpdateFlags flags,
            Action<UpdateNotice> notify)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // Of the loader, only Tfm is checked; a null, empty or whitespace Tfm throws with the
            // parameter name loader.
            ArgumentException.ThrowIfNullOrWhiteSpace(loader.Tfm, nameof(loader));
            _loader = loader;
            _loaderApiVersion = loaderApiVersion;
            _flags = flags;
            _notify = notify ?? throw new ArgumentNullException(nameof(notify));
        }

        /// <summary>What runs now; <c>null</c> only before StartAtLaunch and while a swap is applying.</summary>
        public IActivePayload Current { get; private set; }

        /// <summary>
        /// Needs updates on, live swap on and no unload proof that failed.
        /// </summary>
        public bool LiveSwapAllowed { get => _flags.UpdatesEnabled && _flags.LiveSwapEnabled && !_unloadProofFailed; }

        /// <summary>The replaced payload whose unload is waiting for its proof; each swap is deferred until the proof arrives.</summary>
        public PendingUnload UnloadAwaitingProof { get; private set; }

        /// <summary>Records the unload proof for the replaced payload; the next swap needs it.</summary>
        public void RecordUnloadProof(PayloadUnload verdict)
        {
            ArgumentNullException.ThrowIfNull(verdict);
            // A proof is accepted only while an unload waits for one, so a second proof for the
            // same unload throws.
            if (UnloadAwaitingProof == null)
                throw new InvalidOperationException("No unload is waiting for its proof; each proof is recorded once.");
            UnloadAwaitingProof = null;
            // |= keeps an earlier failure even when a later proof succeeds.
            _unloadProofFailed |= !verdict.Unloaded;
        }

        /// <summary>
        /// Runs the pointer's candidate at launch. A staged payload that fails to
        /// start falls back to <paramref name="fallback"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">A payload already runs, or nothing could be started.</exception>
        public void StartAtLaunch(PayloadCandidate candidate, PayloadCandidate.Baseline fallback)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            ArgumentNullException.ThrowIfNull(fallback);
            // Checking both Current and the guard stops a second launch start, and a launch start
            // that overlaps itself.
            if (Current != null || _changingPayload)
                throw new InvalidOperationException("A payload already runs; the launch start happens once per session.");
            _changingPayload = true;
            try
            {
                switch (candidate)
                {
                    case PayloadCandidate.Staged staged:
                        // A staged candidate gets the baseline as its only replacement; if the
                        // baseline also fails, the exception from StartFirstOf leaves this method
                        // after finally clears the guard.
                        TryStartStaged(staged, [fallback]);
                        break;
                    default:
                        // A non-staged candidate has no replacement, and the empty reason leaves
                        // its Why as it is.
                        StartFirstOf([candidate], reasonSoFar: string.Empty);
                        break;
                }
            }
            finally { _changingPayload = false; }
        }

        /// <summary>
        /// Starts <paramref name="next"/>, ending the running payload first. The
        /// swap waits while the running payload is busy or an earlier unload is
        /// still waiting for its proof.
        /// </summary>
        /// <returns><c>false</c> while the swap is deferred or another change is applying.</returns>
        /// <exception cref="ArgumentNullException">Either argument is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">Nothing runs to swap out, or live swap is off.</exception>
        public bool TrySwap(VerifiedPayload next, PayloadCandidate.Baseline fallback)
        {
            ArgumentNullException.ThrowIfNull(next);
            ArgumentNullException.ThrowIfNull(fallback);
            // Returns before any state check, so a call made while another change applies is
            // simply deferred.
            if (_changingPayload) return false;
            // Both values are taken into locals here because SwapTo clears the fields before it
            // starts the new payload.
            if (Current is not { } running || _currentCandidate is not { } previous)
                throw new InvalidOperationException("Nothing runs to swap out; StartAtLaunch starts a payload first.");
            // The offered payload already runs, so the call succeeds with no work. This check
            // comes before the live-swap check, so it succeeds even when live swap is off.
            if (string.Equals(ManifestShaOf(previous), next.ManifestSha256, StringComparison.Ordinal))
            {
                _waitingToSwapIn = null;
                return true;
            }
            if (!LiveSwapAllowed)
                throw new InvalidOperationException(
                    "Live swap is off for this session: " + WhyLiveSwapIsOff() + " Staged payloads apply when Revit restarts.");
            if (!running.IsIdle || UnloadAwaitingProof != null)
            {
                // Example: a busy payload is offered A, which sends Waiting(A); A again sends
                // nothing; B then sends Waiting(B).
                if (!string.Equals(_waitingToSwapIn, next.ManifestSha256, StringComparison.Ordinal))
                {
                    _waitingToSwapIn = next.ManifestSha256;
                    _notify(new UpdateNotice.Waiting(next.Manifest.PayloadLabel));
                }
                return false;
            }
            _waitingToSwapIn = null;
            _changingPayload = true;
            // finally clears the guard even when SwapTo throws, which happens when no replacement
            // starts.
            try { SwapTo(next, running, previous, fallback); }
            finally { _changingPayload = false; }
            return true;
        }

        private void SwapTo(VerifiedPayload next, IActivePayload running, PayloadCandidate previous, PayloadCandidate.Baseline fallback)
        {
            // A non-null reason means the store refuses the payload; the running payload is left
            // untouched and only the pointer is withdrawn from the refused SHA.
            string reason = PayloadActivation.RefuseIfNotRunnable(
                _store, next.ManifestSha256, next.Manifest, _loader, _loaderApiVersion, _flags);
            if (reason != null)
            {
                _notify(new UpdateNotice.Failed(running.Identity.Label, $"{Name(next)} was not swapped in: {reason}{WithdrawFromThePointer(next.ManifestSha256, previous)}"));
                return;
            }
            // The old payload is deactivated before the new one starts, which is why Current is
            // null until Start succeeds.
            PendingUnload pending = _runtime.Deactivate(running);
            Current = null;
            _currentCandidate = null;
            // A verdict reported now updates the sticky flag; with none, the pending unload defers
            // every later swap until RecordUnloadProof.
            if (pending.Verdict is { } reported)
                _unloadProofFailed |= !reported.Unloaded;
            else
                UnloadAwaitingProof = pending;

            // A staged previous payload is retried first and the baseline second; a baseline
            // previous payload is the only replacement.
            PayloadCandidate[] replacements = previous is PayloadCandidate.Staged
                ? new PayloadCandidate[] { previous, fallback }
                : new PayloadCandidate[] { previous };
            // The Updated notice goes out only when the new payload started; on failure
            // TryStartStaged has already sent Failed.
            if (TryStartStaged(new PayloadCandidate.Staged($"Reload now: {Name(next)}, staged and verified.", next), replacements))
                _notify(new UpdateNotice.Updated(next.Manifest.PayloadLabel));
        }

        private bool TryStartStaged(PayloadCandidate.Staged staged, IReadOnlyList<PayloadCandidate> replacements)
        {
            try
            {
                Start(staged);
                return true;
            }
            catch (Exception ex)
            {
                // The first replacement is the payload the pointer is moved back to, before anyone
                // knows whether it will start.
                string reason = RecordFailedStart(staged.Payload, ex, replacements[0]);
                // StartFirstOf throws when no replacement starts, so the notice below is sent only
                // for a replacement that runs.
                var (replacement, notice) = StartFirstOf(replacements, reason);
                _notify(new UpdateNotice.Failed(replacement.Identity.Label, notice));
                return false;
            }
        }

        /// <returns>The payload that started and the chain of failures so far, for the caller to log.</returns>
        private (IActivePayload Active, string Notice) StartFirstOf(IReadOnlyList<PayloadCandidate> candidates, string reasonSoFar)
        {
            string startersReason = reasonSoFar;
            Exception lastError = null;
            foreach (PayloadCandidate candidate in candidates)
            {
                try
                {
                    // A non-empty reason replaces the candidate's Why. Example: staged X fails, so
                    // the first replacement runs with Why "Payload 'X' (sha) failed to start: …";
                    // if that fails too, its own failure is appended and the next candidate
                    // carries both.
                    PayloadCandidate attempt = startersReason.Length == 0
                        ? candidate
                        : candidate with { Why = startersReason };
                    return (Start(attempt), startersReason);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    string failure = $"{Name(candidate)} failed to start: {Describe(ex)}";
                    startersReason = startersReason.Length == 0 ? failure : $"{startersReason} {failure}";
                }
            }
            // Reached when every candidate failed, or when the list is empty, in which case the
            // exception has no inner error.
            _notify(new UpdateNotice.NotRunning(startersReason, null));
            throw new InvalidOperationException(startersReason, lastError);
        }

        private IActivePayload Start(PayloadCandidate candidate)
        {
            // Current and _currentCandidate change only after Activate returns, so a throwing
            // Activate leaves them as they were.
            IActivePayload active = _runtime.Activate(candidate);
            Current = active;
            _currentCandidate = candidate;
            return active;
        }

        private string RecordFailedStart(VerifiedPayload failed, Exception ex, PayloadCandidate stillRunning)
        {
            // PayloadStartFailedException marks a payload that loaded and then failed to start;
            // any other exception counts as a load failure.
            string reason = ex is PayloadStartFailedException
                ? $"{Name(failed)} failed to start: {Describe(ex)}"
                : $"{Name(failed)} could not be loaded: {Describe(ex)}";
            // Only a payload that loaded and then failed to start proves itself
            // unusable. A file that cannot be loaded says nothing of the payload.
            string quarantined = ex is PayloadStartFailedException
                ? QuarantineIt(failed.ManifestSha256, reason)
                : " It is not quarantined: a file that cannot be loaded says nothing about the payload.";
            // The reason sentence, then the quarantine sentence, then the pointer sentence, which
            // is empty when the withdrawal succeeded.
            return reason + quarantined + WithdrawFromThePointer(failed.ManifestSha256, stillRunning);
        }

        private string QuarantineIt(string sha, string reason)
        {
            try
            {
                // Only failures that PayloadStore.IsStoreFailure recognizes become text; other
                // exceptions leave this method.
                _store.Quarantine(sha, reason);
                return " It is quarantined and never staged again.";
            }
            catch (Exception ex) when (PayloadStore.IsStoreFailure(ex))
            {
                return " It could not be quarantined, so it may be staged again: " + ex.Message;
            }
        }

        /// <summary>
        /// The pointer must name what runs, or the next launch re-stages a payload
        /// that just failed there.
        /// </summary>
        private string WithdrawFromThePointer(string withdrawn, PayloadCandidate stillRunning)
        {
            try
            {
                // The pointer moves only if it still names the withdrawn SHA. A baseline
                // stillRunning passes the null that ManifestShaOf gives for it.
                if (string.Equals(_store.ReadActive(_loader), withdrawn, StringComparison.Ordinal))
                    _store.PointActiveAtRunning(_loader, ManifestShaOf(stillRunning));
                return string.Empty;
            }
            catch (Exception ex) when (PayloadStore.IsStoreFailure(ex))
            {
                return " Its active pointer could not be withdrawn, so the next start checks it again: " + ex.Message;
            }
        }

        private string WhyLiveSwapIsOff()
        {
            if (!_flags.UpdatesEnabled) return "FENNORA_ADDIN_UPDATES is off.";
            // With both flags on, the only remaining cause is a failed unload proof.
            return _flags.LiveSwapEnabled
                ? "an earlier swap could not prove the old payload unloaded."
                : "FENNORA_ADDIN_LIVE_SWAP is off.";
        }

        /// <summary>
        /// Gives null for any candidate that is not staged.
        /// </summary>
        private static string ManifestShaOf(PayloadCandidate candidate)
            => (candidate as PayloadCandidate.Staged)?.Payload.ManifestSha256;

        private static string Name(VerifiedPayload payload)
            => $"Payload '{payload.Manifest.PayloadLabel}' ({payload.ManifestSha256})";

        private static string Name(PayloadCandidate candidate)
            => candidate is PayloadCandidate.Staged staged ? Name(staged.Payload) : "The installed baseline";

        private static string Describe(Exception ex)
        {
            // One level of PayloadStartFailedException is unwrapped, so the text shows the inner
            // cause as "TypeName: message".
            Exception e = ex is PayloadStartFailedException && ex.InnerException != null ? ex.InnerException : ex;
            return $"{e.GetType().Name}: {e.Message}";
        }
    }
}
