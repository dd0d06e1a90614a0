namespace RevitAddin.Core;

/// <summary>
/// Pure decisions on which repository pin a reply may move. Kept inside the
/// core so the security surface is one small, reviewable file rather than a
/// clause inside HTTP transport code.
/// </summary>
public static class ServiceOrigin
{
    /// <summary>
    /// Canonical evidence identifier for a configured HTTP origin so the
    /// session-document stamp compares scheme and host exactly rather than by
    /// wire owner — owner equality could bridge two parties hosts whose path
    /// segments differed beneath a shared authority. Null when the value is
    /// not an absolute URI.
    /// </summary>
    public static string Key(string baseUrl)
    {
        return Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out Uri origin)
            ? origin.AbsoluteUri.TrimEnd('/')
            : null;
    }

    /// <summary>
    /// HTTP(S) origin of embedded server-owned chat content, admitted only
    /// when its host is this configured origin or one DNS label worth of
    /// that host. The content has no sender identity beyond its static
    /// plugin bundle, so this host test is the floor of what makes the
    /// returned browser origin authoritative: configured, probed and
    /// served by the same party.
    /// </summary>
    public static string SessionOrigin(string configuredBaseUrl, string pageSource)
    {
        // Any control character rejects the value before trimming. A CR or LF embedded anywhere is
        // refused rather than stripped into a usable origin.
        if (pageSource is null
            || pageSource.Any(char.IsControl)
            || !Uri.TryCreate(pageSource.Trim(), UriKind.Absolute, out Uri page)
            || !Uri.TryCreate(configuredBaseUrl?.Trim(), UriKind.Absolute, out Uri configured))
        {
            return null;
        }

        if ((page.Scheme != Uri.UriSchemeHttp
             && page.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(page.UserInfo)
            || string.IsNullOrEmpty(page.Host)
            || !string.Equals(
                page.Scheme,
                configured.Scheme,
                StringComparison.OrdinalIgnoreCase)
            || page.Port != configured.Port)
        {
            return null;
        }

        if (!string.Equals(
                page.IdnHost,
                configured.IdnHost,
                StringComparison.OrdinalIgnoreCase)
            && !IsSibling(page, configured))
        {
            return null;
        }

        // Only scheme, host and port are returned. Any path, query or fragment on the page source
        // is dropped.
        return page.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Returns the origin a reply may move the pin to, or null to keep the
    /// configured one. Refused answer headers and unparseable values fall
    /// back to null; the caller then keeps what it already had.
    /// </summary>
    public static Uri TryRepoint(
        string configuredBaseUrl,
        Uri current,
        string reported)
    {
        // Either value failing to parse keeps the current pin. Null means "no move", never
        // "clear".
        if (!TryParseOrigin(reported, out Uri target)
            || !Uri.TryCreate(
                configuredBaseUrl?.Trim(),
                UriKind.Absolute,
                out Uri configured))
        {
            return null;
        }

        if (!string.Equals(target.Scheme, configured.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The two parties are one host per side: sites are carved by DNS
        // label exactly like the session stamp (project-vv8).
        if (!IsSiblingOrSelf(target, configured))
        {
            return null;
        }

        // A target equal to the current origin also yields null, so the caller does not re-pin to
        // where it already is. A null current always moves.
        return SameOrigin(target, current) ? null : target;
    }

    static bool TryParseOrigin(string value, out Uri origin)
    {
        origin = null;

        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri parsed))
        {
            return false;
        }

        if ((parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(parsed.UserInfo)
            || parsed.AbsolutePath != "/"
            || !string.IsNullOrEmpty(parsed.Query)
            || !string.IsNullOrEmpty(parsed.Fragment))
        {
            return false;
        }

        origin = parsed;
        return true;
    }

    static bool IsSiblingOrSelf(Uri target, Uri configured) =>
        (string.Equals(target.IdnHost, configured.IdnHost, StringComparison.OrdinalIgnoreCase)
         && target.Port == configured.Port)
        || IsSibling(target, configured);

    static bool IsSibling(Uri target, Uri configured)
    {
        if (target.Port != configured.Port)
        {
            return false;
        }

        // IP literals and other non-DNS hosts never count as siblings.
        if (configured.HostNameType != UriHostNameType.Dns
            || target.HostNameType != UriHostNameType.Dns)
        {
            return false;
        }

        string host = target.IdnHost;
        string parent = SiblingParent(configured);
        if (parent is null)
        {
            return false;
        }

        if (!host.EndsWith("." + parent, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // With configured "api.corp.example", the parent is "corp.example". "eu.corp.example"
        // leaves label "eu" and passes. "x.eu.corp.example" leaves "x.eu", which contains a dot
        // and fails. "corp.example" itself fails the EndsWith test.
        string label = host[..^(parent.Length + 1)];
        return label.Length > 0 && !label.Contains('.');
    }

    /// <summary>
    /// The host above the carved label — the shared site a configured HTTP
    /// origin belongs to. Single-label hosts and hosts whose remainder is a
    /// single label never carve a site, so they cannot be steered by a reply
    /// or stamped from a page.
    /// </summary>
    internal static string SiblingParent(Uri configured)
    {
        if (configured.HostNameType != UriHostNameType.Dns)
        {
            return null;
        }

        // "localhost" has no dot and gives null. "host.example" leaves the single label "example"
        // and also gives null.
        int dot = configured.IdnHost.IndexOf('.');
        string parent = dot < 0 ? null : configured.IdnHost[(dot + 1)..];
        return parent?.Contains('.') == true ? parent : null;
    }

    /// <summary>
    /// A null right side is never the same origin, which is what makes TryRepoint move when no pin
    /// exists yet.
    /// </summary>
    static bool SameOrigin(Uri left, Uri right) =>
        right is not null
        && string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
        && left.Port == right.Port;
}

/// <summary>
/// A non-2xx reply whose status tells the client to back off. The 503 origin
/// refusal is an authoritative answer the way 401 is: no fallback target may
/// be dialed, which the exception's type carries.
/// </summary>
public sealed class ServiceRefusalException : HttpRequestException
{
    public ServiceRefusalException(string message, System.Net.HttpStatusCode status, TimeSpan? retryAfter)
        : base(message, null, status) => RetryAfter = retryAfter;

    public TimeSpan? RetryAfter { get; }
}
