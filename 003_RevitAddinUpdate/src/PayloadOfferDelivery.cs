/*
 * Keeps the latest payload offer and its outcome, and decides which update outcomes may reach a
 * receiver. Register records an offer, clears its outcome and takes a new stamp from the
 * PayloadOfferOrder. TryDeliver checks a caller's stamp against that stamp under the same lock,
 * and calls the receiver only when the outcome still belongs to the current offer.
 */
namespace RevitAddin.Update;

public sealed class PayloadOfferDelivery
{
    private readonly object _gate = new();
    private readonly PayloadOfferOrder _order;
    private long _sequence;
    private PayloadOffer? _latestOffer;
    private UpdateOutcome? _latestOutcome;

    public PayloadOfferDelivery(PayloadOfferOrder? order = null) =>
        _order = order ?? new PayloadOfferOrder();

    public long Register(PayloadOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        lock (_gate)
        {
            _latestOffer = offer;
            _latestOutcome = null;
            // The stamp comes from the order, which may be shared, so a stamp from an earlier
            // Register stops matching here.
            _sequence = _order.Register(offer.ServedPayloadSha256);
            return _sequence;
        }
    }

    public bool TryDeliver(
        long sequence,
        PayloadOffer offer,
        UpdateOutcome outcome,
        Action<PayloadOffer, UpdateOutcome> receive)
    {
        // Adapts a two-argument receiver to the overload that also receives the current stamp.
        return TryDeliver(sequence, offer, outcome, (_, currentOffer, currentOutcome) =>
            receive(currentOffer, currentOutcome));
    }

    public bool TryDeliver(
        long sequence,
        PayloadOffer offer,
        UpdateOutcome outcome,
        Action<long, PayloadOffer, UpdateOutcome> receive)
    {
        lock (_gate)
        {
            // Example: a Staged outcome for sha X arrives with stamp 3, after Register returned 4
            // for another offer serving X whose outcome is still null, so it is delivered with
            // offer 4 and stamp 4.
            if (sequence != _sequence &&
                outcome is UpdateOutcome.Staged completion &&
                _latestOffer is not null &&
                _latestOutcome is null or UpdateOutcome.Skipped { AlreadyStaged: true } or UpdateOutcome.Unanswered &&
                string.Equals(
                    completion.Payload.ManifestSha256,
                    _latestOffer.ServedPayloadSha256,
                    StringComparison.Ordinal) &&
                string.Equals(
                    completion.Payload.ManifestSha256,
                    offer.ServedPayloadSha256,
                    StringComparison.Ordinal))
            {
                // A late staging of the exact served sha, arriving after the current
                // offer ended without applying, is published under the current offer
                // instead of being discarded.
                offer = _latestOffer;
            }
            else if (sequence != _sequence ||
                     (_latestOutcome is UpdateOutcome.Staged &&
                      outcome is UpdateOutcome.Staged or UpdateOutcome.Skipped { AlreadyStaged: true } or UpdateOutcome.Unanswered))
            {
                // Once the current offer has a Staged outcome, later Staged, already-staged
                // Skipped and Unanswered outcomes are dropped, while other outcomes still replace
                // it.
                return false;
            }

            _latestOutcome = outcome;
            // This passes the current stamp, not the caller's, and runs while the lock is held, so
            // other calls on this instance wait.
            receive(_sequence, offer, outcome);
            return true;
        }
    }
}
