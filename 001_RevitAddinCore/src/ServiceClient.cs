using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The client of the product's service, over one shared <see cref="HttpClient"/> whose base address
/// is the configured service. Every call carries the session's token as a bearer token; a reply
/// outside 2xx throws <see cref="HttpRequestException"/> with its status.
/// </summary>
public sealed partial class ServiceClient
{
    private readonly HttpClient _http;

    public ServiceClient(HttpClient http, PendingModelRequests modelIntents)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        ModelIntents = modelIntents ?? throw new ArgumentNullException(nameof(modelIntents));
    }

    /// <summary>The buffered model mutations, acknowledged or settled as the service answers them.</summary>
    public PendingModelRequests ModelIntents { get; }

    /// <summary>The service this client talks to, as releases and held claims are keyed by it.</summary>
    public string ServiceKey => _http.BaseAddress?.GetLeftPart(UriPartial.Path).TrimEnd('/') ?? string.Empty;

    /// <summary>
    /// Whether a refused host-document release is worth sending again: a timeout, throttling or a
    /// server fault is; any other refusal is the service's answer.
    /// </summary>
    public static bool ReleaseIsWorthRetrying(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>GET sessions/{id}/model: the session's whole model.</summary>
    public async Task<ModelSnapshot> GetModelAsync(string sessionId, string sessionToken, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, $"sessions/{Escape(sessionId)}/model", sessionToken);
        return await SendForAsync<ModelSnapshot>(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GET sessions/{id}/model/changes?since=…[&amp;since_removals=…]: the change set since the held
    /// base, or the bare status of a service that declines the incremental (404, 409, 410).
    /// </summary>
    public async Task<ModelChangesReply> GetModelChangesAsync(string sessionId, string sessionToken,
        string since, string? sinceRemovals, CancellationToken ct)
    {
        var query = "since=" + Uri.EscapeDataString(since)
            + (sinceRemovals is null ? string.Empty : "&since_removals=" + Uri.EscapeDataString(sinceRemovals));
        using var request = Request(HttpMethod.Get, $"sessions/{Escape(sessionId)}/model/changes?{query}", sessionToken);
        return await ChangesAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST sessions/{id}/model/changes/resume with the held per-entity digests (base64) as the
    /// cursor: the change set since them.
    /// </summary>
    public async Task<ModelChangesReply> ResumeModelChangesAsync(string sessionId, string sessionToken,
        IReadOnlyList<byte[]> digests, string since, string? sinceRemovals, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(digests);
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/model/changes/resume", sessionToken);
        request.Content = JsonContent.Create(new Dictionary<string, object?>
        {
            ["digests"] = digests.Select(Convert.ToBase64String).ToArray(),
            ["since"] = since,
            ["since_removals"] = sinceRemovals,
        });
        return await ChangesAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>GET sessions/{id}/relationships: the inferred relationship groups of the session's model.</summary>
    public async Task<Relationships> GetRelationshipsAsync(string sessionId, string sessionToken, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, $"sessions/{Escape(sessionId)}/relationships", sessionToken);
        return await SendForAsync<Relationships>(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST host-documents/release: gives up this file's claim on its project's design. True when
    /// the claim was held by this file at that path and is now released.
    /// </summary>
    public async Task<bool> ReleaseHostDocumentAsync(HostDocumentRelease release, string sessionToken, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(release);
        using var request = Request(HttpMethod.Post, "host-documents/release", sessionToken);
        request.Content = JsonContent.Create(new Dictionary<string, object?>
        {
            ["project_id"] = release.ProjectId,
            ["document_id"] = release.DocumentId,
            ["path"] = release.Path,
        });
        var ack = await SendForAsync<HostDocumentReleaseAck>(request, ct).ConfigureAwait(false);
        return ack.Released;
    }

    /// <summary>
    /// Uploads an import's compressed model to the plan's upload URL (when it has one), then sends
    /// the buffered import request on its own route. The service's receipt acknowledges the intent;
    /// a 4xx refusal settles it as refused and throws.
    /// </summary>
    public async Task UploadImportAsync(ModelMutationIntent intent, ImportUploadPlan plan, GzippedIfc file,
        string sessionToken, GcsResumableUpload uploader, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(uploader);
        ModelIntents.Save(intent);
        if (plan.UploadUrl is { } uploadUrl && !plan.Uploaded)
            await uploader.UploadAsync(uploadUrl, file.GzipPath, null, plan.UploadHeaders, ct).ConfigureAwait(false);

        using var request = Request(new HttpMethod(intent.Method), intent.Route.TrimStart('/'), sessionToken);
        request.Headers.TryAddWithoutValidation("Idempotency-Key", intent.OperationId);
        request.Content = new StringContent(intent.PayloadJson, Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if ((int)response.StatusCode is >= 400 and < 500)
        {
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            ModelIntents.SettleRefused(intent, new ModelRequestRefusal(intent.OperationId, (int)response.StatusCode, detail));
        }
        response.EnsureSuccessStatusCode();
        var receipt = await response.Content.ReadFromJsonAsync<ModelReceipt>(ct).ConfigureAwait(false)
            ?? throw new JsonException("The import receipt is empty.");
        ModelIntents.Acknowledge(intent, receipt);
    }

    /// <summary>
    /// The client of the configured service: the shared <paramref name="http"/> is pointed at the
    /// config's base URL unless it already has an origin (a sign-in may have moved it).
    /// </summary>
    public static ServiceClient Create(AddinConfig config, HttpClient http, PendingModelRequests modelIntents)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(http);
        http.BaseAddress ??= config.ServiceUri;
        return new ServiceClient(http, modelIntents);
    }

    /// <summary>
    /// POST sessions/{id}/events: sends one event of the session; the answer is classified by
    /// <see cref="SendResult.OfResponseAsync"/>, a transport failure throws.
    /// </summary>
    public async Task<SendResult> SendAsync(string sessionId, string sessionToken, IEvent sessionEvent, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sessionEvent);
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/events", sessionToken);
        request.Content = JsonContent.Create(new EventIn { Event = sessionEvent });
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        return await SendResult.OfResponseAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST sessions/{id}/events with an apply pass's progress as its host_apply_progress event;
    /// the caller reads the service's answer from the response.
    /// </summary>
    public async Task<HttpResponseMessage> PostApplyProgressAsync(string sessionId, string sessionToken,
        ApplyProgress progress, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/events", sessionToken);
        request.Content = JsonContent.Create(new EventIn { Event = ApplyProgressReporter.Build(progress) });
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST sessions/{id}/events with one committed-apply warning review as its event; the caller
    /// reads the service's answer from the response.
    /// </summary>
    public async Task<HttpResponseMessage> PostWarningReviewAsync(string sessionId, string sessionToken,
        RevitWarningsEvent report, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/events", sessionToken);
        request.Content = JsonContent.Create(new EventIn { Event = report });
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GET sessions/{id}/events/stream: the session's server-sent event stream, line by line, from
    /// after <paramref name="lastEventId"/> when one is given. A stream that sends nothing (not even
    /// a keep-alive comment) for <paramref name="readTimeout"/> is dead and throws
    /// <see cref="TimeoutException"/>; a refused subscription throws with its status.
    /// </summary>
    public async IAsyncEnumerable<string> StreamLinesAsync(string sessionId, string sessionToken, string? lastEventId,
        TimeSpan readTimeout, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, $"sessions/{Escape(sessionId)}/events/stream", sessionToken);
        request.Headers.Accept.ParseAdd("text/event-stream");
        if (lastEventId is not null) request.Headers.TryAddWithoutValidation("Last-Event-ID", lastEventId);
        // The stream lives as long as the session: only the read timeout below bounds it.
        RequestTimeouts.ForLongWork(request);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(body, Encoding.UTF8);
        while (true)
        {
            string? line;
            using (var read = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                read.CancelAfter(readTimeout);
                try
                {
                    line = await reader.ReadLineAsync(read.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException($"The event stream sent nothing for {readTimeout.TotalSeconds:0} s.");
                }
            }
            if (line is null) yield break;
            yield return line;
        }
    }

    /// <summary>
    /// POST sessions/{id}/feedback: files a feedback report (message, the disclosed diagnostics and
    /// the consented screenshot as base64). The service's answer is the result: filed, or refused
    /// with its status, detail and Retry-After; a request that reaches no service is Unreachable.
    /// An unreadable acknowledgement throws <see cref="JsonException"/>. <paramref name="timeout"/>
    /// bounds the post when given.
    /// </summary>
    public async Task<FeedbackUploadResult> PostFeedbackAsync(string sessionId, string sessionToken, FeedbackUpload upload,
        TimeSpan? timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(upload);
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/feedback", sessionToken);
        var body = new Dictionary<string, object?>
        {
            ["message"] = upload.Message,
            ["client_diagnostics"] = upload.Diagnostics,
        };
        if (!upload.Screenshot.IsEmpty) body["screenshot_png_base64"] = Convert.ToBase64String(upload.Screenshot.Span);
        request.Content = JsonContent.Create(body);
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } limit) bounded.CancelAfter(limit);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, bounded.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            return new FeedbackUploadResult.Unreachable();
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var retryAfter = response.Headers.RetryAfter is { } header
                    ? header.Delta ?? (header.Date is { } date ? date - DateTimeOffset.UtcNow : null)
                    : null;
                return new FeedbackUploadResult.Refused((int)response.StatusCode, ProblemDetailsResponse.DetailOf(text), retryAfter);
            }
            var filed = await response.Content.ReadFromJsonAsync<FeedbackFiled>(ct).ConfigureAwait(false)
                ?? throw new JsonException("The feedback acknowledgement is empty.");
            return new FeedbackUploadResult.Filed(filed.FeedbackId, filed.ExpiresAt);
        }
    }

    /// <summary>
    /// POST projects/{id}/host-documents: claims the project's design for this file (its document
    /// key and saved path, and the path it was saved under before). The caller reads the answer:
    /// 2xx claimed, 409 another file holds it.
    /// </summary>
    public async Task<HttpResponseMessage> PostHostDocumentAsync(string projectId, string sessionToken, string hostKind,
        string documentId, string? path, string? previousPath, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Post, $"projects/{Escape(projectId)}/host-documents", sessionToken);
        request.Content = JsonContent.Create(new HostDocumentIn
        {
            HostKind = hostKind,
            DocumentId = documentId,
            Path = path,
            PreviousPath = previousPath,
        });
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>GET projects/{id}/bindings: the project's element bindings as the service last knows them.</summary>
    public async Task<Bindings> GetBindingsAsync(string projectId, string sessionToken, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, $"projects/{Escape(projectId)}/bindings", sessionToken);
        return await SendForAsync<Bindings>(request, ct).ConfigureAwait(false);
    }

    private static string Escape(string segment) => Uri.EscapeDataString(segment ?? throw new ArgumentNullException(nameof(segment)));

    private static HttpRequestMessage Request(HttpMethod method, string path, string sessionToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionToken);
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        return request;
    }

    private async Task<T> SendForAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false)
            ?? throw new JsonException($"The service answered {request.RequestUri} with an empty body.");
    }

    private async Task<ModelChangesReply> ChangesAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // A declined incremental is an answer, not a failure: the caller falls back to the full read.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.Gone)
            return new ModelChangesReply(null, response.StatusCode);
        response.EnsureSuccessStatusCode();
        var changes = await response.Content.ReadFromJsonAsync<ModelChangeSet>(ct).ConfigureAwait(false)
            ?? throw new JsonException("The model change set is empty.");
        return new ModelChangesReply(changes, response.StatusCode);
    }
}
