/*
 * Runs SseModelPeer against the loopback service's real session stream and checks the two
 * callbacks it raises. The onGrants callback is turned into a PayloadOffer that the updater then
 * stages, and the refresh callback is counted to detect an event sent to the session. Each test
 * cancels the peer once the awaited callback fires, then awaits the run so it finishes before the
 * asserts.
 */
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Tests.Payload;
using RevitAddin.Update;
using Xunit;

namespace RevitAddin.Tests.Update;

/// <summary>
/// The update offer's way in: the service's SSE grants frame names the payload it serves; the
/// add-in's event peer reads it off the session's stream, and the offer it makes is fetched,
/// verified and staged.
/// </summary>
public class SseOfferTests
{
    /// <summary>
    /// WaitAsync throws TimeoutException after 20 seconds, so a frame that never arrives fails the
    /// test instead of hanging it.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) =>
        await task.WaitAsync(TimeSpan.FromSeconds(20));

    [Fact]
    public async Task The_grants_frame_on_the_session_stream_delivers_the_served_payload_as_an_offer()
    {
        using var install = new UpdateInstall();
        var sha = install.Publish("1.5.0", new Dictionary<string, string> { ["RevitAddin.dll"] = "newer payload" });
        using var service = new ServiceStandIn(Path.Combine(install.ServiceFolder, "payload"));
        var client = service.Client();
        // RunContinuationsAsynchronously keeps TrySetResult from running the test's continuation
        // inline inside the peer's callback.
        var offered = new TaskCompletionSource<PayloadOffer>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = new CancellationTokenSource();
        // The stream is opened from the peer's last event id. The offer's mismatch flag is the
        // negation of WireSchemaGate.Matches on the frame's schema hash.
        var peer = new SseModelPeer(
            (lastEventId, ct) => client.StreamLinesAsync(service.SessionId, service.SessionToken, lastEventId, TimeSpan.FromSeconds(30), ct),
            _ => Task.CompletedTask,
            onGrants: frame => offered.TrySetResult(new PayloadOffer(
                service.BaseAddress, service.SessionToken, frame.AddinPayloadSha256!, frame.ClientUpdateUrl!,
                !WireSchemaGate.Matches(frame.WireSchemaSha256))));
        var running = peer.RunAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1), stop.Token);

        var offer = await Within(offered.Task);
        stop.Cancel();
        // Awaiting the run after cancelling requires RunAsync to end normally on cancellation; a
        // thrown exception would fail the test.
        await running;

        Assert.Equal(sha, offer.ServedPayloadSha256);
        Assert.False(offer.WireSchemaMismatch);
        // The offer taken from the stream stages like any other, and the store's active pointer
        // moves to the served hash.
        var outcome = await install.Updater().OfferAsync(offer, install.Installed, CancellationToken.None);
        Assert.IsType<RevitAddin.Update.UpdateOutcome.Staged>(outcome);
        Assert.Equal(sha, install.Store.ReadActive(install.Target));
    }

    [Fact]
    public async Task An_event_sent_to_the_session_comes_back_on_its_stream_as_a_model_change_after_the_grants()
    {
        using var service = new ServiceStandIn();
        var client = service.Client();
        // The counters are bumped with Interlocked because the callbacks may run off the test's
        // thread.
        var grants = 0;
        var changes = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var refreshes = 0;
        using var stop = new CancellationTokenSource();
        var peer = new SseModelPeer(
            (lastEventId, ct) => client.StreamLinesAsync(service.SessionId, service.SessionToken, lastEventId, TimeSpan.FromSeconds(30), ct),
            _ =>
            {
                // The first refresh is the one the grants handshake releases; the second is the event's.
                if (Interlocked.Increment(ref refreshes) == 2) changes.TrySetResult();
                return Task.CompletedTask;
            },
            onGrants: _ => Interlocked.Increment(ref grants));
        var running = peer.RunAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1), stop.Token);

        var sent = await client.SendAsync(service.SessionId, service.SessionToken,
            new UnknownEvent
            {
                Type = "human_edit",
                ExtensionData = new Dictionary<string, System.Text.Json.JsonElement> { ["element_key"] = System.Text.Json.JsonSerializer.SerializeToElement("wall-1") },
            }, CancellationToken.None);
        await changes.Task.WaitAsync(TimeSpan.FromSeconds(20));
        stop.Cancel();
        await running;

        Assert.Equal(SendOutcome.Delivered, sent.Outcome);
        // There is exactly one grants frame, the stream's last event id is 1, and the service
        // logged one event carrying the element key.
        Assert.Equal(1, grants);
        Assert.Equal("1", peer.LastEventId);
        Assert.Contains("wall-1", Assert.Single(service.Sessions.EventsOf(service.SessionId)).Json);
    }
}
