using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RevitAddin.Core;

/// <summary>Pure WebView2 top-frame authority and the Web Client's native-bridge origin predicate.</summary>
public static class WebViewBridgeOrigin
{
    /// <summary>Post only when both the requested and actual navigation targets are trusted.</summary>
    public static bool TryPost(
        string? configuredBaseUrl,
        Uri? currentService,
        string? documentSource,
        string payload,
        Action<string> postPayload)
    {
        // The page is checked on every post, so a document that has since navigated to an
        // untrusted origin receives nothing.
        if (!IsTrustedPage(configuredBaseUrl, currentService, documentSource))
            return false;

        postPayload(payload);
        return true;
    }

    /// <summary>Whether the current WebView top-level document belongs to the Service.</summary>
    public static bool IsTrustedPage(
        string? configuredBaseUrl, Uri? currentService, string? documentSource) =>
        TryDocumentOrigin(documentSource, out var origin)
        && IsTrustedOrigin(configuredBaseUrl, currentService, origin!);

    /// <summary>Read a WebView message only from the same trusted top-level document.</summary>
    public static bool TryRead(
        string? configuredBaseUrl,
        Uri? currentService,
        string? documentSource,
        string? messageSource,
        Func<string?> readPayload,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? payload)
    {
        payload = null;
        // The message origin must equal the current top document's origin, ignoring case, and that
        // origin must itself be trusted. A message from any other document fails.
        if (!TryDocumentOrigin(documentSource, out var expectedOrigin)
            || !TryDocumentOrigin(messageSource, out var actualOrigin)
            || !string.Equals(expectedOrigin, actualOrigin, StringComparison.OrdinalIgnoreCase)
            || !IsTrustedOrigin(configuredBaseUrl, currentService, actualOrigin!))
        {
            return false;
        }

        // The payload is read only after every check passes, and an empty payload counts as a
        // failure.
        payload = readPayload();
        return !string.IsNullOrEmpty(payload);
    }

    /// <summary>
    /// Return a script guard that stops the native bridge from being created outside the
    /// WebClient's native-bridge origins: configured, post-redirect and subsidiary-domain origins.
    /// Parent-relationship siblings are applied at the token-bearing native call boundary via
    /// <see cref="WebViewBridgeOrigin.IsTrustedPage"/>, in case the child calls
    /// Service APIs directly.
    /// </summary>
    /// <remarks>
    /// Started before WebView2's first navigation, this cannot cancel an initial constructor
    /// already copied into navigation state. The real add-host boundary remains the
    /// WebView2 WebMessageReceived source/read predicate; the Web Client should ask native
    /// asynchronously and require approval. Normal document creation evaluates AddingDocument
    /// as well as future child navigations.
    /// </remarks>
    public static string InjectionGuard(string? configuredBaseUrl, Uri? currentService)
    {
        var pattern = OriginPattern(configuredBaseUrl, currentService);
        // JSON serialisation turns the pattern into a quoted JS string literal with escaped
        // backslashes, so RegExp receives the same pattern .NET matches.
        var quotedPattern = JsonSerializer.Serialize(pattern);

        // The text is a bare return statement, so it is valid only inside a function body.
        return
            "if (window.top !== window || !new RegExp(" + quotedPattern
            + ", 'i').test(window.location.origin)) return;";
    }

    /// <summary>
    /// The one-second limit bounds a match; a timeout throws rather than returning false.
    /// </summary>
    private static bool IsTrustedOrigin(
        string? configuredBaseUrl, Uri? currentService, string origin) =>
        Regex.IsMatch(
            origin,
            OriginPattern(configuredBaseUrl, currentService),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));

    private static string OriginPattern(string? configuredBaseUrl, Uri? currentService)
    {
        // An unusable configured URL yields a pattern that never matches, so no origin is trusted.
        if (!TryDocumentOrigin(configuredBaseUrl, out var configuredOrigin))
            return "(?!)";

        var configured = new Uri(configuredOrigin!);
        var origins = new List<string> { Regex.Escape(configuredOrigin!) };
        // The post-redirect origin is added only when ServiceOrigin.TryRepoint accepts it against
        // the configured origin.
        if (currentService is { IsAbsoluteUri: true }
            && TryDocumentOrigin(currentService.AbsoluteUri, out var redirectedOrigin)
            && ServiceOrigin.TryRepoint(configuredOrigin, null, redirectedOrigin) is not null)
        {
            origins.Add(Regex.Escape(redirectedOrigin!));
        }

        var parent = ServiceOrigin.SiblingParent(configured);
        if (parent is not null)
        {
            var port = configured.IsDefaultPort ? "" : ":" + configured.Port;
            origins.Add(Regex.Escape(configured.Scheme + "://") + @"[a-z0-9_-]+\." + Regex.Escape(parent) + port);
        }

        // Both ends are anchored, so a trusted origin cannot match as the prefix or suffix of a
        // longer one.
        return "^(?:" + string.Join("|", origins) + ")$";
    }

    private static bool TryDocumentOrigin(string? source, out string? origin)
    {
        origin = null;
        // Control characters and surrounding whitespace are rejected rather than left to Uri
        // parsing. Only http(s) with a host and no user info yields an origin.
        if (source is null
            || source.Any(char.IsControl)
            || source != source.Trim()
            || !Uri.TryCreate(source, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
            return false;
        var expectedPort = uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        origin = uri.Scheme + "://" + BrowserHost(uri) + expectedPort;
        return true;
    }

    private static string BrowserHost(Uri document)
    {
        // WebView2 normalises every IPv4-compatible IPv6 authority to bracketed
        // hexadecimal, including dotted forms (e.g. [::c000:280]).
        var host = document.IdnHost;
        // Other hosts pass through as IdnHost, so a non-ASCII name compares in its ASCII form.
        if (document.HostNameType != UriHostNameType.IPv6)
            return host;
        if (!host.Contains('.'))
            return "[" + host + "]";
        var bytes = IPAddress.Parse(host).GetAddressBytes();
        var high = ((bytes[^4] << 8) | bytes[^3]).ToString("x", System.Globalization.CultureInfo.InvariantCulture);
        var low = ((bytes[^2] << 8) | bytes[^1]).ToString("x", System.Globalization.CultureInfo.InvariantCulture);
        // Everything up to the last colon is kept, and the dotted tail is replaced.
        return "[" + host[..(host.LastIndexOf(':') + 1)] + high + ":" + low + "]";
    }
}
