namespace RevitAddin.Update;

// Every payload-bearing offer is stamped when it is registered; later checks
// compare against the latest stamp and the sha registered with it.
public sealed class PayloadOfferOrder
{
    private readonly object _gate = new();
    private long _sequence;
    private string? _servedSha; // the sha registered at the current stamp
    private string? _chosenSha; // the last non-null sha registered
    private bool _refused; // the current offer's publication was refused

    /// <summary>
    /// Returns the stamp actually used. Offers registered without an explicit stamp get current +
    /// 1, e.g. 4 then 5.
    /// </summary>
    public long Register(string? servedSha, long? sequence = null)
    {
        lock (_gate)
        {
            // An explicit stamp that is not newer than the current one changes nothing.
            var stamp = sequence ?? _sequence + 1;
            if (stamp <= _sequence)
            {
                // The caller gets its own stale stamp back, e.g. current 5 and Register(x, 3)
                // returns 3. Later checks made with 3 then fail.
                return stamp;
            }

            _sequence = stamp;
            _servedSha = servedSha;
            // A sha-less registration advances the stamp but keeps the last chosen
            // sha and its refusal state.
            if (servedSha is not null)
            {
                _chosenSha = servedSha;
                _refused = false;
            }
            return stamp;
        }
    }

    /// <summary>
    /// Both the stamp and the sha must match. After a sha-less registration the served sha is null,
    /// so no non-null sha passes.
    /// </summary>
    public bool IsLatestOffer(long sequence, string servedSha)
    {
        lock (_gate)
        {
            return sequence == _sequence &&
                   string.Equals(servedSha, _servedSha, StringComparison.Ordinal);
        }
    }

    public bool IsCurrentOffer(long sequence)
    {
        lock (_gate)
        {
            return sequence == _sequence;
        }
    }

    // Lowercase hex makes ordinal equality exact.
    public bool IsCurrentPayload(string? manifestSha)
    {
        lock (_gate)
        {
            return IsCurrentPayloadLocked(manifestSha);
        }
    }

    // A withdrawal is authorized only for the current stamp and only when the
    // staged sha is no longer the current payload.
    internal bool TryAuthorizeWithdrawal(long sequence, string stagedSha)
    {
        lock (_gate)
        {
            return sequence == _sequence && !IsCurrentPayloadLocked(stagedSha);
        }
    }

    /// <summary>
    /// While no sha has ever been chosen, any payload counts as current. A refusal makes none
    /// current until a registration with a sha.
    /// </summary>
    private bool IsCurrentPayloadLocked(string? manifestSha) =>
        !_refused &&
        (_chosenSha is null ||
         string.Equals(manifestSha, _chosenSha, StringComparison.Ordinal));

    public bool TryAuthorizePublication(string servedSha)
    {
        lock (_gate)
        {
            // Compares against the sha at the current stamp, not the last chosen one. After a
            // sha-less registration nothing is authorized.
            return !_refused && string.Equals(servedSha, _servedSha, StringComparison.Ordinal);
        }
    }

    public bool RefusePublication(long sequence, string servedSha)
    {
        lock (_gate)
        {
            // Only the exact current offer can be refused. The flag is cleared only by a later
            // registration that carries a sha.
            if (sequence != _sequence || !string.Equals(servedSha, _servedSha, StringComparison.Ordinal))
            {
                return false;
            }

            _refused = true;
            return true;
        }
    }
}
