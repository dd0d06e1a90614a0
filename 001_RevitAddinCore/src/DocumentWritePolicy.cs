/*
 * Tracks, under one lock, whether writes to the document are held and why, and issues a token that
 * can lift a hold. Every hold change, authorization or refusal mints a new Guid, so any token
 * captured earlier stops matching. No method here clears the uncertain-evidence flag, and it
 * outranks every other hold.
 */
namespace RevitAddin.Core;

public sealed class DocumentWritePolicy
{
    private readonly object _gate = new();
    private Guid _authorization = Guid.NewGuid();
    private DocumentWriteHold _authorizationHold;
    private bool _uncertainEvidence;

    public void HoldForHistory()
    {
        lock (_gate)
        {
            _authorizationHold = DocumentWriteHold.History;
            _authorization = Guid.NewGuid();
        }
    }

    public void AuthorizeNewChanges()
    {
        lock (_gate)
        {
            _authorizationHold = DocumentWriteHold.None;
            _authorization = Guid.NewGuid();
        }
    }

    public string CaptureAuthorization()
    {
        lock (_gate) return _authorization.ToString("N");
    }

    public bool TryAuthorizeNewChanges(string token)
    {
        lock (_gate)
        {
            // A token matches only the current Guid in its 32-digit "N" form. A stale, null or
            // differently formatted token fails.
            if (_uncertainEvidence ||
                !string.Equals(token, _authorization.ToString("N"), StringComparison.Ordinal))
            {
                return false;
            }

            _authorizationHold = DocumentWriteHold.None;
            // Rotating the Guid here makes each captured token usable once.
            _authorization = Guid.NewGuid();
            return true;
        }
    }

    public DocumentWriteHold Hold(bool readOnly, bool workshared, bool detached)
    {
        lock (_gate)
        {
            // Holds apply in this order: uncertain evidence, then an authorization hold, then
            // read-only, then a workshared model still attached to central.
            return _uncertainEvidence
                ? DocumentWriteHold.UncertainEvidence
                : _authorizationHold != DocumentWriteHold.None ? _authorizationHold
                : readOnly ? DocumentWriteHold.ReadOnly
                : ConnectedToCentral(workshared, detached) ? DocumentWriteHold.CentralModel
                : DocumentWriteHold.None;
        }
    }

    public static bool ConnectedToCentral(bool workshared, bool detached) => workshared && !detached;

    public void RefuseUncertainEvidence()
    {
        lock (_gate)
        {
            _uncertainEvidence = true;
            _authorization = Guid.NewGuid();
        }
    }
}
