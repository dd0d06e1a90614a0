using System.Collections.Concurrent;
using System.Net.Http.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The forward apply's calls: what the pass healed, found inapplicable and picked, and the design it materialized.</summary>
public sealed partial class ServiceClient
{
    private readonly ConcurrentDictionary<string, ModelSnapshot> _materialized = new(StringComparer.Ordinal);

    /// <summary>
    /// POST sessions/{id}/events with the healed elements as one elements_healed event; the caller
    /// reads the service's answer from the response.
    /// </summary>
    public async Task<HttpResponseMessage> PostHealedElementsAsync(string sessionId, string sessionToken,
        IReadOnlyList<HealedElement> healed, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(healed);
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/events", sessionToken);
        request.Content = JsonContent.Create(new EventIn { Event = HealedElementsEventFactory.Build(healed) });
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST sessions/{id}/events with a batch of inapplicable intents (and the keys it cleared) as
    /// one inapplicable_intent event; the caller reads the service's answer from the response.
    /// </summary>
    public async Task<HttpResponseMessage> PostInapplicableIntentsAsync(string sessionId, string sessionToken,
        InapplicableIntentBatch batch, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(batch);
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/events", sessionToken);
        request.Content = JsonContent.Create(new EventIn { Event = InapplicableIntentEventFactory.Build(batch) });
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The queued send of one host type pick as its session event. A pick the sender does not
    /// deliver (refused, lost, discarded, abandoned) goes back through <paramref name="undelivered"/>,
    /// so a later drain posts it again.
    /// </summary>
    public SendItem PrepareHostTypePick(string sessionId, string sessionToken, HostTypePickEvent pick,
        Action<HostTypePickEvent> undelivered)
    {
        ArgumentNullException.ThrowIfNull(pick);
        ArgumentNullException.ThrowIfNull(undelivered);
        return new SendItem(
            SendPriority.Control,
            "host-type-pick",
            ct => SendAsync(sessionId, sessionToken, pick, ct),
            Concluded: conclusion =>
            {
                if (conclusion is not (SendConclusion.Delivered or SendConclusion.Applied))
                    undelivered(pick);
            });
    }

    /// <summary>
    /// Records the design the document now holds in full for the session, the base the session's
    /// next change read starts from.
    /// </summary>
    public void ObserveMaterializedModel(string sessionId, ModelSnapshot materialized)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(materialized);
        _materialized[sessionId] = materialized;
    }
}
