/*
 * Drives ServiceClient through an HttpClient whose handler, Recorder, logs each request and
 * answers with a supplied function, so no network is touched. The tests cover four things: the
 * release POST and its acknowledgement, an incremental read reporting a refusal where a full read
 * throws, ServiceOrigin keeping its pin when another port is reported, and which release statuses
 * count as worth retrying.
 */
using System.Net;
using System.Text;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>The service client's calls as the releaser and the held model make them.</summary>
public class ServiceClientTests
{
    /// <summary>
    /// Before answering, the handler records the method, the full URI, the Authorization header and
    /// the body text, so the test can inspect each request after the call returns.
    /// </summary>
    private sealed class Recorder(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(HttpMethod Method, string Uri, string? Auth, string? Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add((request.Method, request.RequestUri!.ToString(), request.Headers.Authorization?.ToString(), body));
            return answer(request);
        }
    }

    private static (ServiceClient Client, Recorder Handler) Client(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var handler = new Recorder(answer);
        // The base address ends in a slash, so relative request paths resolve under /api/. The
        // client's ServiceKey is this address without its trailing slash.
        var http = new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:8765/api/") };
        return (new ServiceClient(http, new PendingModelRequests()), handler);
    }

    [Fact]
    public async Task A_release_posts_the_claim_with_the_session_token_and_reads_the_acknowledgement()
    {
        var (client, handler) = Client(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("{\"released\":true}", Encoding.UTF8, "application/json"),
        });

        // The release carries the client's own ServiceKey plus the identifiers and the model path.
        // The token goes out as a Bearer header.
        var released = await client.ReleaseHostDocumentAsync(
            new HostDocumentRelease(client.ServiceKey, "p-1", "doc-7", @"C:\models\a.rvt"), "tok", CancellationToken.None);

        Assert.True(released);
        var (method, uri, auth, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, method);
        Assert.Equal("http://127.0.0.1:8765/api/host-documents/release", uri);
        Assert.Equal("Bearer tok", auth);
        Assert.Contains("\"document_id\":\"doc-7\"", body);
        Assert.Equal("http://127.0.0.1:8765/api", client.ServiceKey);
    }

    [Fact]
    public async Task A_declined_incremental_read_is_an_answer_and_a_server_fault_throws_with_its_status()
    {
        // The handler answers 410 Gone for paths ending in /changes and 502 for every other path,
        // so the two reads get different statuses.
        var (client, _) = Client(request => new HttpResponseMessage(
            request.RequestUri!.AbsolutePath.EndsWith("/changes", StringComparison.Ordinal) ? HttpStatusCode.Gone : HttpStatusCode.BadGateway));

        // Gone on the changes read comes back as a reply with no change set and the status kept,
        // not as an exception.
        var reply = await client.GetModelChangesAsync("s 1", "tok", "abc", null, CancellationToken.None);
        Assert.Null(reply.ChangeSet);
        Assert.Equal(HttpStatusCode.Gone, reply.Status);

        // The full model read turns 502 into an HttpRequestException that carries the status.
        var fault = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetModelAsync("s 1", "tok", CancellationToken.None));
        Assert.Equal(HttpStatusCode.BadGateway, fault.StatusCode);
    }

    [Fact]
    public void A_reported_service_on_another_port_of_the_configured_host_does_not_move_the_pin()
    {
        var configured = new Uri("http://127.0.0.1:8765/");

        // Same host on a different port: TryRepoint returns null, so the configured origin stays
        // pinned.
        Assert.Null(ServiceOrigin.TryRepoint(configured.AbsoluteUri, configured, "http://127.0.0.1:9000/"));
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, true)]
    [InlineData(HttpStatusCode.TooManyRequests, true)]
    [InlineData(HttpStatusCode.RequestTimeout, true)]
    [InlineData(HttpStatusCode.Forbidden, false)]
    [InlineData(HttpStatusCode.NotFound, false)]
    public void Only_transient_refusals_of_a_release_are_sent_again(HttpStatusCode status, bool retry)
    {
        // Server errors, rate limiting and request timeouts are sent again. Forbidden and not
        // found are final.
        Assert.Equal(retry, ServiceClient.ReleaseIsWorthRetrying(status));
    }
}
