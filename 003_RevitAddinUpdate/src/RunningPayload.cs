namespace RevitAddin.Update;

/// <summary>
/// What is loaded in this host's context, in the same vocabulary a <see cref="PayloadManifest"/> describes an incoming
/// payload.
/// </summary>
/// <param name="ManifestSha256">The sha of the payload's manifest blob.</param>
/// <param name="SourceCommit">The commit the running assemblies were built at.</param>
/// <param name="Label">A human label for the swap dialog and the restart nudge.</param>
public sealed record RunningPayload(string ManifestSha256, string SourceCommit, string Label);

/// <summary>
/// Holds at most one swap's <see cref="PendingUnload"/> and measures it on later passes until it gives a verdict,
/// which is then handed to the record callback once.
/// </summary>
public sealed class UnloadProofSchedule
{
    private readonly Action<PendingUnload, PayloadUnload> _record;
    private PendingUnload? _proof;

    /// <summary>The callback that receives each proof and its verdict once it is decided.</summary>
    public UnloadProofSchedule(Action<PendingUnload, PayloadUnload> record)
    {
        ArgumentNullException.ThrowIfNull(record);
        _record = record;
    }

    /// <summary>Whether the caller has been asked to keep an Idling subscription for the pending proof.</summary>
    public bool IdlingSubscribed { get; private set; }

    /// <summary>At most one swap's unload proof - while one is pending, queuing another throws rather than discard it.</summary>
    /// <returns>
    /// Whether a later pass is needed, and whether the caller must subscribe to Idling - only when it is not
    /// subscribed already.
    /// </returns>
    public ProofQueued Queue(PendingUnload proof)
    {
        ArgumentNullException.ThrowIfNull(proof);

        if (ReferenceEquals(proof, _proof))
        {
            // Already queued: nothing new to schedule.
            return new ProofQueued(NeedsLaterPass: false, NeedsIdlingSubscription: false);
        }

        if (_proof is { } pending)
        {
            throw new InvalidOperationException(
                $"The unload of {pending.ContextName} is still being measured; " +
                "a swap waits for it before another begins.");
        }

        _proof = proof;

        // The flag stays set after a proof is decided until OnIdle finds nothing pending, so a
        // proof queued in between does not ask for a second subscription.
        var subscribe = !IdlingSubscribed;
        IdlingSubscribed = true;

        return new ProofQueued(NeedsLaterPass: true, NeedsIdlingSubscription: subscribe);
    }

    /// <summary>Measures the pending proof on the pass after the swap.</summary>
    public void OnLaterPass() => Measure();

    /// <returns>False while a proof is still outstanding; true once there is none left - the subscription can go.</returns>
    public bool OnIdle()
    {
        Measure();
        if (_proof is not null)
        {
            return false;
        }

        // This is cleared only once no proof is pending, so the caller keeps its Idling
        // subscription for as long as a proof still needs measuring.
        IdlingSubscribed = false;
        return true;
    }

    /// <summary>
    /// Drops the pending proof, if any, and reports its context as abandoned, along with whether the Idling
    /// subscription was still held and must be removed. Already-recorded proofs are untouched.
    /// </summary>
    public ProofShutdown OnShutdown()
    {
        // Abandoned is null when no proof was pending. A proof already handed to the record
        // callback is not reported.
        var shutdown = new ProofShutdown(_proof?.ContextName, IdlingSubscribed);

        _proof = null;
        IdlingSubscribed = false;

        return shutdown;
    }

    private void Measure()
    {
        var proof = _proof;
        if (proof is null)
        {
            return;
        }

        var verdict = proof.TryDecide();
        if (verdict is null)
        {
            return;
        }

        // The proof is cleared before the callback, so the callback can queue the next swap's
        // proof without hitting the throw in Queue. A callback that throws also leaves no proof to
        // be recorded again.
        _proof = null;
        _record(proof, verdict);
    }
}

/// <summary>Whether a queued proof needs a later pass, and whether the caller must subscribe to Idling for it.</summary>
public readonly record struct ProofQueued(bool NeedsLaterPass, bool NeedsIdlingSubscription);

/// <summary>
/// Result of shutting down: the context whose proof was still pending, if any, and whether the Idling subscription
/// was still held.
/// </summary>
public readonly record struct ProofShutdown(string? Abandoned, bool Unsubscribe);
