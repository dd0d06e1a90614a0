using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The service calls of the IFC export, linked context, family library, native drawings and the
/// project's units context.
/// </summary>
public sealed partial class ServiceClient
{
    /// <summary>
    /// POST sessions/{id}/family-library: publishes the library read from the documents and the
    /// library folders; the caller reads the service's answer (acknowledgement or refusal with its
    /// Retry-After) from the response.
    /// </summary>
    public async Task<HttpResponseMessage> PostFamilyLibraryAsync(string sessionId, string sessionToken,
        FamilyLibrary library, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(library);
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/family-library", sessionToken);
        request.Content = JsonContent.Create(library);
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST sessions/{id}/native-drawings/permits: asks the drawing's owner for a permit to author
    /// it. The permit names the attempt, the digest of the request the service saw and whether an
    /// earlier attempt of this source and purpose exists (with the native id it recorded). A refusal
    /// throws with its status.
    /// </summary>
    public async Task<NativeDrawingPermit> RequestNativeDrawingPermitAsync(string sessionId, string sessionToken,
        NativeDrawingRequest drawingRequest, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(drawingRequest);
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/native-drawings/permits", sessionToken);
        request.Content = JsonContent.Create(drawingRequest, options: NativeDrawingRequest.JsonOptions);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureAnsweredAsync(response, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<NativeDrawingPermit>(NativeDrawingRequest.JsonOptions, ct).ConfigureAwait(false)
            ?? throw new JsonException("The native drawing permit is empty.");
    }

    /// <summary>
    /// POST sessions/{id}/native-drawings/attempts/{attempt}: records the permitted attempt's
    /// outcome with its owner. Anything but a recorded outcome throws.
    /// </summary>
    public async Task CompleteNativeDrawingAsync(string sessionId, string sessionToken, NativeDrawingPermit permit,
        NativeDrawingResult result, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(permit);
        ArgumentNullException.ThrowIfNull(result);
        using var request = Request(HttpMethod.Post,
            $"sessions/{Escape(sessionId)}/native-drawings/attempts/{Escape(permit.AttemptId)}", sessionToken);
        request.Content = JsonContent.Create(new Dictionary<string, object?>
        {
            ["request_digest"] = permit.RequestDigest,
            ["result"] = result,
        });
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureAnsweredAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST sessions/{id}/project/context: publishes one observation of the document's project
    /// units. A 4xx is the service's refusal of this observation and throws
    /// <see cref="ModelRequestRefusedException"/>; any other failure throws with its status.
    /// </summary>
    public async Task<ProjectContextAck> PostRevitProjectContextAsync(string sessionId, string sessionToken,
        ProjectContext context, string observationId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrEmpty(observationId);
        using var request = Request(HttpMethod.Post, $"sessions/{Escape(sessionId)}/project/context", sessionToken);
        var body = JsonSerializer.SerializeToNode(context)!.AsObject();
        body["observation_id"] = observationId;
        request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if ((int)response.StatusCode is >= 400 and < 500)
        {
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new ModelRequestRefusedException(new ModelRequestRefusal(observationId, (int)response.StatusCode,
                ProblemDetailsResponse.DetailOf(detail)));
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ProjectContextAck>(ct).ConfigureAwait(false)
            ?? throw new JsonException("The project context acknowledgement is empty.");
    }

    /// <summary>
    /// The session's linked-context service: its registry of linked models and the uploads of
    /// their exports, the bytes going through <paramref name="uploader"/>.
    /// </summary>
    public ILinkedContextService LinkedContextSession(string sessionId, string sessionToken, GcsResumableUpload uploader)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentException.ThrowIfNullOrEmpty(sessionToken);
        ArgumentNullException.ThrowIfNull(uploader);
        return new LinkedContextCalls(this, sessionId, sessionToken, uploader);
    }

    /// <summary>A 2xx passes; anything else is the service's refusal, with its status, detail and Retry-After.</summary>
    private static async Task EnsureAnsweredAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new ServiceRefusalException(
            $"The service answered {(int)response.StatusCode}: {ProblemDetailsResponse.DetailOf(text)}", response.StatusCode,
            FamilyLibraryPublication.RetryAfter(response, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// The linked-context routes of one session. A 404 on the registry or on an upload is the
    /// service having linked models off, answered as null.
    /// </summary>
    private sealed class LinkedContextCalls(ServiceClient client, string sessionId, string sessionToken,
        GcsResumableUpload uploader) : ILinkedContextService
    {
        private string Route => $"sessions/{Escape(sessionId)}/linked-context";

        /// <summary>GET sessions/{id}/linked-context: the registry the service holds.</summary>
        public async Task<LinkedContextRegistry> GetRegistryAsync(CancellationToken cancellationToken)
        {
            using var request = Request(HttpMethod.Get, Route, sessionToken);
            return (await ReadAsync<LinkedContextRegistry>(request, cancellationToken).ConfigureAwait(false))!;
        }

        /// <summary>
        /// Announces the link's export (POST …/uploads), puts the gzipped bytes to the upload URL
        /// the service hands out, then asks the service to take it (POST …/uploads/{id}).
        /// </summary>
        public async Task<LinkedContextAck> UploadAsync(LinkedContextEntry entry, GzippedIfc file, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentNullException.ThrowIfNull(file);
            using var announce = Request(HttpMethod.Post, Route + "/uploads", sessionToken);
            announce.Content = JsonContent.Create(new Dictionary<string, object?>
            {
                ["entry"] = entry,
                ["sha256"] = file.GzipSha256,
                ["size"] = file.GzipSize,
                ["raw_sha256"] = file.RawSha256,
                ["raw_size"] = file.RawSize,
            });
            var plan = await ReadAsync<JsonObject>(announce, cancellationToken).ConfigureAwait(false);
            if (plan is null) return null!;
            var uploadId = plan["upload_id"]?.GetValue<string>() ?? throw new JsonException("The upload plan names no upload.");
            if (plan["uploaded"]?.GetValue<bool>() != true)
            {
                var url = new Uri(plan["upload_url"]?.GetValue<string>() ?? throw new JsonException("The upload plan has no URL."));
                var headers = plan["upload_headers"]?.AsObject().ToDictionary(pair => pair.Key, pair => pair.Value!.GetValue<string>());
                await uploader.UploadAsync(url, file.GzipPath, null, headers, cancellationToken).ConfigureAwait(false);
            }
            using var take = Request(HttpMethod.Post, $"{Route}/uploads/{Escape(uploadId)}", sessionToken);
            return (await ReadAsync<LinkedContextAck>(take, cancellationToken).ConfigureAwait(false))!;
        }

        /// <summary>PUT sessions/{id}/linked-context: writes the registry; the service answers the one it now holds.</summary>
        public async Task<LinkedContextRegistry> PutRegistryAsync(LinkedContextRegistry registry, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(registry);
            using var request = Request(HttpMethod.Put, Route, sessionToken);
            request.Content = JsonContent.Create(registry);
            return (await ReadAsync<LinkedContextRegistry>(request, cancellationToken).ConfigureAwait(false))!;
        }

        private async Task<T?> ReadAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken) where T : class
        {
            using var response = await client._http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            await EnsureAnsweredAsync(response, cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false)
                ?? throw new HttpRequestException($"The service answered {request.RequestUri} with an empty body.", null, response.StatusCode);
        }
    }
}
