using System.Net;
using System.Net.Http.Headers;

namespace RevitAddin.Update;

/// <summary>
/// Reads the payload contract from the host over the authenticated session endpoint:
/// manifest, signature, and a content blob keyed by its sha256. Every request bears the
/// session token.
/// </summary>
public sealed class PayloadClient : IPayloadSource
{
    /// <summary>
    /// Routes are relative, so they resolve against the HttpClient's BaseAddress; the client has to
    /// be configured with one.
    /// </summary>
    private const string ManifestRoute = "addin/payload/manifest";
    private const string SignatureRoute = "addin/payload/manifest.sig";
    private const string BlobRoute = "addin/payload/file/";

    // Bound the response before allocating it: a connected host must not be able to stream the
    // updater an unbounded body.
    private const long MaxManifestBytes = 1L << 20;
    /// <summary>
    /// 1L &lt;&lt; 20 is 1 MiB (1,048,576 bytes), the same cap as the manifest.
    /// </summary>
    private const long MaxSignatureBytes = 1L << 20;
    /// <summary>
    /// 64L &lt;&lt; 20 is 67,108,864 bytes.
    /// </summary>
    private const long MaxBlobBytes = 64L << 20;

    private readonly HttpClient _http;
    private readonly string _sessionToken;

    public PayloadClient(HttpClient http, string sessionToken)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Rejected here so that no request ever carries an empty bearer token.
        ArgumentException.ThrowIfNullOrEmpty(sessionToken);
        _sessionToken = sessionToken;
    }

    public Task<byte[]> GetManifestAsync(CancellationToken ct)
        => GetBytesAsync(ManifestRoute, MaxManifestBytes, ct);

    /// <summary>
    /// Returns <c>null</c> for an unsigned payload (<c>404</c>).
    /// </summary>
    public async Task<byte[]?> GetSignatureAsync(CancellationToken ct)
    {
        using var deadline = RequestDeadline(ct);
        using var request = SessionGet(SignatureRoute);
        // ResponseHeadersRead returns before the body is buffered, so ReadBoundedAsync can apply
        // the cap while it reads.
        using var response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);

        // A 404 is checked before EnsureSuccessStatusCode, which would otherwise throw on it. Any
        // other failure status still throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        return await ReadBoundedAsync(response, SignatureRoute, MaxSignatureBytes, deadline.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A blob is capped at 64 MiB; the request's own <see cref="HttpClient.Timeout"/> bounds
    /// how long it may take to arrive.
    /// </summary>
    public Task<byte[]> GetBlobAsync(string sha256, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(sha256);
        // Escaping keeps the hash a single path segment, so a '/' or '..' in it cannot reach
        // another route.
        return GetBytesAsync(BlobRoute + Uri.EscapeDataString(sha256), MaxBlobBytes, ct);
    }

    private async Task<byte[]> GetBytesAsync(string route, long maxBytes, CancellationToken ct)
    {
        using var deadline = RequestDeadline(ct);
        using var request = SessionGet(route);
        using var response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();
        return await ReadBoundedAsync(response, route, maxBytes, deadline.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller's own cancellation, bounded by <see cref="HttpClient.Timeout"/> — the one
    /// guarantee that a hung host cannot keep the updater waiting forever.
    /// </summary>
    private CancellationTokenSource RequestDeadline(CancellationToken ct)
    {
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With ResponseHeadersRead, HttpClient.Timeout stops once the headers arrive. This token
        // carries the same limit into the body read. An infinite Timeout leaves only the caller's
        // token.
        deadline.CancelAfter(_http.Timeout);
        return deadline;
    }

    private static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        string route,
        long maxBytes,
        CancellationToken ct)
    {
        // Content-Length is only a declaration. A missing or understated header is still caught by
        // the loop below.
        if (response.Content.Headers.ContentLength is { } length && length > maxBytes)
            throw new InvalidDataException($"Payload response '{route}' exceeds {maxBytes} bytes.");

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var bytes = new MemoryStream();

        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // Written as a subtraction so the sum cannot overflow. Example: with a 1,048,576-byte
            // cap, 1,040,000 bytes held and a 16,000-byte read, 1,040,000 > 1,032,576, so it
            // throws before writing. Exactly maxBytes is allowed.
            if (bytes.Length > maxBytes - read)
                throw new InvalidDataException($"Payload response '{route}' exceeds {maxBytes} bytes.");
            await bytes.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }

        return bytes.ToArray();
    }

    private HttpRequestMessage SessionGet(string relativeUrl)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _sessionToken);
        return request;
    }
}
