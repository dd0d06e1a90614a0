namespace RevitAddin.Core;

/// <summary>
/// Which navigations the preview window may open, as data.
/// <para>
/// Every new-window request is denied unless this policy allows it: only the
/// preview page of the service itself, on the service's own scheme, host and
/// port.
/// </para>
/// </summary>
public static class PreviewWindowPolicy
{
    /// The allowed page, relative to the site root.
    public const string PreviewPath = "widget/preview.html";

    /// Whether one requested navigation in the preview window is ours to allow.
    /// Exact, case-sensitive path: a lookalike route
    /// (<c>/widget/preview.html.evil</c>, <c>/widget/previewXhtml</c>) is the
    /// common shape of a bypass.
    public static bool IsAllowed(string? requestedUri, string serviceBaseUrl)
    {
        // Rejected rather than parsed around: control characters and
        // surrounding whitespace are never trimmed away.
        if (requestedUri is null
            || requestedUri.Any(char.IsControl)
            || requestedUri != requestedUri.Trim()
            || !Uri.TryCreate(requestedUri, UriKind.Absolute, out var requested))
        {
            return false;
        }

        // If the base URL cannot be parsed, every request is denied.
        if (!Uri.TryCreate(serviceBaseUrl, UriKind.Absolute, out var service))
        {
            return false;
        }

        // http(s) only, and no user info: a name placed before an '@' is the
        // oldest confusable-host trick. Scheme, host and port are all
        // compared, so a host that merely starts with the service host is
        // not the service host.
        if ((requested.Scheme != Uri.UriSchemeHttp && requested.Scheme != Uri.UriSchemeHttps)
            || requested.UserInfo.Length > 0)
        {
            return false;
        }

        return
            string.Equals(requested.Scheme, service.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(requested.IdnHost, service.IdnHost, StringComparison.OrdinalIgnoreCase)
            && requested.Port == service.Port
            && string.Equals(requested.AbsolutePath, "/" + PreviewPath, StringComparison.Ordinal);
    }

    /// The preview window's title, from the pane's own caption. A preview with
    /// no pane caption is still a preview.
    public static string TitleFor(string? paneTitle) =>
        string.IsNullOrWhiteSpace(paneTitle) ? "Draft Preview" : $"{paneTitle} — Draft Preview";
}
