/*
 * Checks that an apply pass's progress report travels from the progress channel through a
 * BackgroundSender to the service as an HTTP request, and that when no session is live the pass
 * callback is never invoked and nothing is sent. RecordingHandler takes the place of the network:
 * it captures the request's path, body and authorization header, then signals an event. The test
 * waits on that event because the send happens on the sender's background thread, not on the
 * test's thread.
 */
using System.Net;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// An apply pass's progress goes through the run's progress channel and the background sender
/// to the service, tagged with the live session, as a host_apply_progress event.
/// </summary>
public sealed class ApplyProgressTests
{
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public readonly ManualResetEventSlim Received = new();
        public string? Path;
        public string? Body;
        public string? Authorization;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Path = request.RequestUri!.AbsolutePath;
            // The body is read before the event is set, so a waiter that wakes up already sees it
            // filled in; it is null when the request has no content.
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            Authorization = request.Headers.Authorization?.ToString();
            Received.Set();
            // Accepted is a success status, so the client treats the event as delivered.
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }
    }

    [Fact]
    public void A_pass_reports_its_progress_to_the_live_session()
    {
        var handler = new RecordingHandler();
        var client = new ServiceClient(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:9/api/") }, new PendingModelRequests());
        var session = new ReverseSession(client, "session-1", "token-1", "hash-1");
        // The session comes from a factory lambda, so the channel sees whichever session is live
        // at the time it sends.
        var channel = new RevitApplyProgressChannel(new SystemClock(), () => session, Serilog.Core.Logger.None);
        using var sender = new BackgroundSender(16);
        sender.Start();

        // The callback receives a reporter and a target and returns the result of AfterPass: base
        // hash "hash-1", an empty list, nothing pending and the pass quiescent.
        channel.Send(sender, "doc-1", (reporter, target) =>
            reporter.AfterPass(target, "hash-1", [], pending: 0, quiescent: true));

        // The wait is capped at 10 seconds so that a lost send fails the test instead of hanging
        // it.
        Assert.True(handler.Received.Wait(TimeSpan.FromSeconds(10)));
        // The expected path keeps the "/api/" prefix of the base address, because the client's
        // relative request path is resolved under it.
        Assert.Equal("/api/sessions/session-1/events", handler.Path);
        Assert.Equal("Bearer token-1", handler.Authorization);
        Assert.Contains("host_apply_progress", handler.Body);
        Assert.Contains("hash-1", handler.Body);
    }

    [Fact]
    public void Without_a_live_session_nothing_is_sent()
    {
        var handler = new RecordingHandler();
        var channel = new RevitApplyProgressChannel(new SystemClock(), () => null, Serilog.Core.Logger.None);
        using var sender = new BackgroundSender(16);
        sender.Start();
        var asked = false;

        channel.Send(sender, "doc-1", (reporter, target) =>
        {
            asked = true;
            return reporter.AfterPass(target, "hash-1", [], pending: 0, quiescent: true);
        });

        // asked stays false, which shows the channel checks for a live session before it calls the
        // pass callback.
        Assert.False(asked);
        // A check that nothing arrives can only wait for a bounded time; 300 ms keeps the test
        // short.
        Assert.False(handler.Received.Wait(TimeSpan.FromMilliseconds(300)));
    }
}
