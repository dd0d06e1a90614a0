/*
 * Picks a downloadable installer URL by building up to two HTTPS candidates and probing them in
 * order. The candidates are the server's URL, unless it names the other edition's release folder,
 * and then the edition's fixed MSI on the downloads origin. Each probe sends HEAD, falling back to
 * GET, and follows redirects by hand, checking every hop. The edition comes from matching an
 * install tree's configured broker URL against the two exact production hosts. Probe results are
 * shared across calls in a per-edition cache that expires by TTL.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace RevitAddin.Update;

/// <summary>Adapts a shared server response to an installed edition without trusting a new endpoint.</summary>
public sealed class InstallerUrlResolver
{
    /// <summary>Keep release availability probes quick on bad networks instead of stalling the ribbon.</summary>
    public static readonly TimeSpan DefaultProbeTimeout = TimeSpan.FromSeconds(5);
    /// <summary>Avoid a network round trip on every ribbon redraw, while making state changes visible quickly.</summary>
    public static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromSeconds(60);
    /// <summary>Public, immutable release objects; independent of the sign-in broker origins.</summary>
    public const string PublicDownloadsOrigin = "https://downloads.lanlafen.example";
    /// <summary>The only release object path family this non-cryptographic helper will trust.</summary>
    public const string MsiReleasePathPrefix = "/releases/msi/";
    /// <summary>Production broker origin for the Team product line.</summary>
    public const string TeamProductionBroker = "https://auth.team.lanlafen.example";
    /// <summary>Production broker origin for the Pro product line.</summary>
    public const string ProProductionBroker = "https://auth.pro.lanlafen.example";
    /// <summary>Maximum accepted redirects during a candidate availability check.</summary>
    public const int MaxRedirects = 3;

    /// <summary>
    /// These lowercase values serve as returned editions, as path segments in the fixed MSI URLs
    /// and as folder names that TargetsDifferentEdition compares without regard to case.
    /// </summary>
    private const string TeamEdition = "team";
    private const string ProEdition = "pro";

    private static readonly Uri DownloadsOriginUri = new(PublicDownloadsOrigin, UriKind.Absolute);
    private static readonly string TeamBrokerHost = new Uri(TeamProductionBroker, UriKind.Absolute).Host;
    private static readonly string ProBrokerHost = new Uri(ProProductionBroker, UriKind.Absolute).Host;
    /// <summary>
    /// There is no per-entry eviction: once the count reaches this, the whole cache is emptied
    /// before the next insert.
    /// </summary>
    private const int MaxCacheEntries = 32;

    /// <summary>
    /// Deferred so no client or handler is built until the first probe that misses the cache.
    /// </summary>
    private readonly Lazy<HttpClient> _httpClient;
    private readonly TimeSpan _probeTimeout;
    private readonly TimeSpan _cacheTtl;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ConcurrentDictionary<string, CachedProbe> _cache =
        new(StringComparer.Ordinal);

    /// <summary>Creates a resolver; the caller owns the versioned User-Agent shared with update checks.</summary>
    public InstallerUrlResolver(
        string userAgent,
        TimeSpan? probeTimeout = null,
        TimeSpan? cacheTtl = null,
        Func<DateTimeOffset>? clock = null)
        : this(
            new Lazy<HttpClient>(() => CreateHttpClient(userAgent)),
            probeTimeout,
            cacheTtl,
            clock)
    {
        // Runs after the chained constructor, but CreateHttpClient sits inside the Lazy factory,
        // so a blank agent is still rejected before any client exists.
        ArgumentException.ThrowIfNullOrWhiteSpace(userAgent);
    }

    /// <summary>Test/host seam for an already-owned client; production should usually use userAgent.</summary>
    public InstallerUrlResolver(
        HttpClient httpClient,
        TimeSpan? probeTimeout = null,
        TimeSpan? cacheTtl = null,
        Func<DateTimeOffset>? clock = null)
        : this(
            new Lazy<HttpClient>(() => httpClient ?? throw new ArgumentNullException(nameof(httpClient))),
            probeTimeout,
            cacheTtl,
            clock)
    {
        // Rejects null at construction instead of at the first probe, where the Lazy factory would
        // otherwise throw.
        ArgumentNullException.ThrowIfNull(httpClient);
    }

    private InstallerUrlResolver(
        Lazy<HttpClient> httpClient,
        TimeSpan? probeTimeout,
        TimeSpan? cacheTtl,
        Func<DateTimeOffset>? clock)
    {
        var timeout = probeTimeout ?? DefaultProbeTimeout;
        // A zero timeout would cancel every probe at once, so only positive values are accepted.
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(probeTimeout),
                timeout, "Probe timeout must be positive.");
        }

        _httpClient = httpClient;
        _probeTimeout = timeout;
        // The TTL is not validated: zero or negative makes every entry expire on insert, so each
        // call probes again.
        _cacheTtl = cacheTtl ?? DefaultCacheTtl;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Converts a local install tree's config.default.json broker to its edition
    /// or returns null when the tree is not publicly recognized.
    /// </summary>
    public static string? EditionFromInstallDirectory(string installDirectory)
    {
        // Blank input yields no edition rather than resolving against the current directory.
        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            return null;
        }

        try
        {
            // GetFullPath can throw ArgumentException or NotSupportedException for malformed
            // paths, and the catch below turns both into null.
            var configPath = Path.Combine(
                Path.GetFullPath(installDirectory),
                Path.GetFileName("config.default.json"));
            if (!File.Exists(configPath))
            {
                return null;
            }

            using var json = JsonDocument.Parse(ReadConfigJson(configPath));
            // Only a root object whose baseUrl is a string is considered; any other shape, or a
            // broker that does not match, gives null.
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("baseUrl", out var baseUrlProperty)
                && baseUrlProperty.ValueKind == JsonValueKind.String
                    ? EditionFromBrokerUrl(baseUrlProperty.GetString())
                    : null;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or JsonException
            or ArgumentException
            or NotSupportedException)
        {
            // Ambiguous or missing local provenance should not invent an edition pin.
            return null;
        }
    }

    private static string ReadConfigJson(string configPath) => File.ReadAllText(configPath);

    /// <summary>Maps an exact production broker base URL to team/pro; arbitrary broker brands do not vouch for either object.</summary>
    public static string? EditionFromBrokerUrl(string? baseUrl)
    {
        if (TryParseHttpsUri(baseUrl?.Trim()) is not { } uri
            || !uri.IsDefaultPort
            || (uri.AbsolutePath.Length > 0 && !string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal))
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return null;
        }

        if (string.Equals(uri.Host, TeamBrokerHost, StringComparison.OrdinalIgnoreCase))
        {
            return TeamEdition;
        }

        return string.Equals(uri.Host, ProBrokerHost, StringComparison.OrdinalIgnoreCase)
            ? ProEdition
            : null;
    }

    /// <summary>The stable, non-cryptographic package name a given edition's public MSI uses.</summary>
    public static string? LatestMsiUrlForEdition(string? edition) => edition switch
    {
        TeamEdition => $"{PublicDownloadsOrigin}{MsiReleasePathPrefix}{TeamEdition}/lanlafen-ai-team-edition.msi",
        ProEdition => $"{PublicDownloadsOrigin}{MsiReleasePathPrefix}{ProEdition}/lanlafen-ai-pro-edition.msi",
        _ => null
    };

    /// <summary>Returns the server candidate first, then the edition-canonical installer. Neither is trusted by this helper.</summary>
    public static IReadOnlyList<Uri> BuildCandidates(string? serverClientUpdateUrl, string? installedEdition)
    {
        var candidates = new List<Uri>(2);

        var serverUri = TryParseHttpsUri(serverClientUpdateUrl?.Trim());
        // The edition switch matches only the exact lowercase "team" or "pro", so null or other
        // casing leaves no fallback candidate.
        var editionUri = TryParseHttpsUri(LatestMsiUrlForEdition(installedEdition));
        // The server URL is dropped only when it points at the other edition's folder on the
        // downloads host. For example, with "team" installed, ".../releases/msi/pro/x.msi" is
        // dropped and only the team MSI remains.
        if (serverUri is not null && !TargetsDifferentEdition(serverUri, installedEdition))
        {
            candidates.Add(serverUri);
        }

        // If the server already named the canonical MSI, it is not probed twice.
        if (editionUri is not null
            && !candidates.Any(existing => string.Equals(existing.AbsoluteUri, editionUri.AbsoluteUri, StringComparison.Ordinal)))
        {
            candidates.Add(editionUri);
        }

        return candidates;
    }

    /// <summary>
    /// Returns the first reachable candidate URL or null. Availability is not authenticity;
    /// callers must still verify whatever is downloaded from the selected URL.
    /// </summary>
    public async Task<string?> ResolveAsync(
        string? serverClientUpdateUrl,
        string? installedEdition,
        CancellationToken ct = default)
    {
        var candidates = BuildCandidates(serverClientUpdateUrl, installedEdition);
        // Candidates are probed one after another, so the server URL wins whenever it is
        // reachable, and caller cancellation ends the loop by throwing.
        foreach (var candidate in candidates)
        {
            if (await IsReachableAsync(candidate, installedEdition, ct).ConfigureAwait(false))
            {
                return candidate.AbsoluteUri;
            }
        }

        return null;
    }

    /// <summary>Builds the client this class expects callers to inject.</summary>
    public static HttpClient CreateHttpClient(string userAgent)
    {
        // Redirects are off so ProbeAsync can check every hop itself. Recycling pooled connections
        // lets host address changes take effect on long-lived clients.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        // The per-probe limit comes from the linked token in ProbeAsync, so the client's own
        // timeout is disabled.
        var httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return httpClient;
    }

     internal static Uri? TryParseHttpsUri(string? value)
     {
         if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
             || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
             || string.IsNullOrEmpty(uri.Host)
             || !string.IsNullOrEmpty(uri.UserInfo))
         {
             return null;
         }

         return uri;
     }

    private static bool TargetsDifferentEdition(Uri candidate, string? installedEdition)
    {
        // Without an installed edition, or off the downloads host, nothing is treated as a
        // cross-edition target.
        if (installedEdition is null ||
            !string.Equals(candidate.Host, DownloadsOriginUri.Host, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Segments are unescaped and compared without case, so "/releases/msi/PRO/a.msi" counts as
        // pro. A folder other than team or pro, such as "beta", never conflicts.
        var segments = candidate.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3 ||
            !string.Equals(Uri.UnescapeDataString(segments[0]), "releases", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Uri.UnescapeDataString(segments[1]), "msi", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var target = Uri.UnescapeDataString(segments[2]);
        return (string.Equals(target, TeamEdition, StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, ProEdition, StringComparison.OrdinalIgnoreCase))
            && !string.Equals(target, installedEdition, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> IsReachableAsync(Uri candidate, string? installedEdition, CancellationToken ct)
    {
        // The edition is part of the key because redirect filtering depends on it, so the same URL
        // can be reachable for one edition and not another. Null maps to the empty string.
        var cacheKey = (installedEdition ?? string.Empty) + "|" + candidate.AbsoluteUri;
        var now = _clock();
        if (_cache.TryGetValue(cacheKey, out var cached) && cached.ExpiresAt > now)
        {
            return cached.Reachable;
        }

        // Nothing locks between lookup and store, so concurrent misses may each probe, and the
        // last result written wins.
        var reachable = await ProbeAsync(candidate, installedEdition, ct).ConfigureAwait(false);
        if (_cache.Count >= MaxCacheEntries)
        {
            _cache.Clear();
        }

        // Expiry is counted from after the probe, so a slow probe does not shorten the cached
        // window.
        _cache[cacheKey] = new CachedProbe(reachable, _clock() + _cacheTtl);
        return reachable;
    }

    private async Task<bool> ProbeAsync(Uri uri, string? installedEdition, CancellationToken ct)
    {
        // One budget covers all hops together, and either the caller or the timeout can end the
        // probe.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_probeTimeout);

        var current = uri;
        try
        {
            // Hops 0 through 3 allow up to four requests, following at most three redirects; a
            // fourth redirect fails the probe.
            for (var hop = 0; hop <= MaxRedirects; hop++)
            {
                using var response = await SendProbeRequestAsync(current, timeoutCts.Token).ConfigureAwait(false);
                if (IsRedirect(response.StatusCode))
                {
                    var location = response.Headers.Location;
                    if (location is null)
                    {
                        // A redirect without a Location leaves the loop and falls through to the
                        // false result below.
                        break;
                    }

                    if (hop == MaxRedirects)
                    {
                        return false;
                    }

                    // A relative Location is resolved against the current hop, and the result must
                    // still pass the HTTPS and edition checks.
                    var redirected = location.IsAbsoluteUri
                        ? TryParseHttpsUri(location.AbsoluteUri)
                        : Uri.TryCreate(current, location, out var resolved)
                            ? TryParseHttpsUri(resolved.AbsoluteUri)
                            : null;
                    if (redirected is null || TargetsDifferentEdition(redirected, installedEdition))
                    {
                        return false;
                    }

                    current = redirected;
                    continue;
                }

                // Only 200 counts, so 204, 206, 404 and the like are unreachable. The original URI
                // is passed so the MSI check still applies after a redirect.
                return response.StatusCode == HttpStatusCode.OK && IsAcceptableSuccessResponse(uri, current, response);
            }

            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation propagates, while a timeout, which cancels only the
            // linked token, is caught below as unreachable.
            throw;
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or OperationCanceledException
            or UriFormatException)
        {
            return false;
        }
    }

    private async Task<HttpResponseMessage> SendProbeRequestAsync(Uri uri, CancellationToken ct)
    {
        var client = _httpClient.Value;
        using var head = CreateRequest(HttpMethod.Head, uri);
        // Reading only headers keeps the GET fallback from downloading the installer body. The
        // caller disposes the response.
        var response = await client.SendAsync(head, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // 405 and 501 mean the server will not answer HEAD, so the same URI is retried with GET.
        if (response.StatusCode is not HttpStatusCode.MethodNotAllowed and not HttpStatusCode.NotImplemented)
        {
            return response;
        }

        // The first response is disposed before retrying so its connection is freed.
        response.Dispose();

        using var get = CreateRequest(HttpMethod.Get, uri);
        return await client.SendAsync(get, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, Uri uri)
    {
        var request = new HttpRequestMessage(method, uri);
        // Asks caches along the way to revalidate, so the result reflects the server's current
        // availability.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return request;
    }

    /// <summary>
    /// 300 and 304 are not in this set, so they fall through to the 200 check and fail the probe.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode statusCode) => statusCode
        is HttpStatusCode.MovedPermanently
        or HttpStatusCode.Found
        or HttpStatusCode.SeeOther
        or HttpStatusCode.TemporaryRedirect
        or HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// The check applies when either the requested or the final path ends in .msi. An unknown
    /// length or a missing content type passes; only an explicit zero length or an HTML type is
    /// rejected, such as an .msi link redirected to a login page.
    /// </summary>
    private static bool IsAcceptableSuccessResponse(Uri originalUri, Uri finalUri, HttpResponseMessage response)
    {
        // Availability is reachability, not authenticity. For a URI ending in .msi, reject
        // empty responses and an HTML placeholder so only an installer-looking candidate
        // is advertised.
        if (!originalUri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            && !finalUri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (response.Content.Headers.ContentLength == 0)
        {
            return false;
        }

        var mediaType = response.Content.Headers.ContentType?.MediaType;
        return !string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(mediaType, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds one probe result with its absolute expiry, compared against the injected clock.
    /// </summary>
    private readonly record struct CachedProbe(bool Reachable, DateTimeOffset ExpiresAt);
}
