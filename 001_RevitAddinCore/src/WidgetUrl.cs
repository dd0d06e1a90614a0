namespace RevitAddin.Core;

/// <summary>
/// Shapes the URL the Revit add-host widget navigates to: the server's
/// <c>/widget/</c> entry path plus the host's theme as a query parameter.
/// </summary>
/// <remarks>
/// The widget navigates to <c>{baseUrl}widget/?host_theme={dark|light}</c> and the
/// web client reads the parameter to pick its theme.
/// </remarks>
public static class WidgetUrl
{
    public const string WidgetPath = "widget/";
    public const string HostThemeParam = "host_theme";
    public const string DarkTheme = "dark";
    public const string LightTheme = "light";

    public static string Build(string baseUrl, string hostTheme)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        // Trimming applies only to parsing; the error message shows the raw value.
        if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException(
                "baseUrl must be an absolute http(s) URL, got '" + baseUrl + "'.", nameof(baseUrl));
        }

        // Any existing query and fragment are discarded, so the theme is the only parameter.
        var builder = new UriBuilder(uri)
        {
            Fragment = string.Empty,
            Query = string.Empty,
        };
        builder.Path = builder.Path.TrimEnd('/') + "/" + WidgetPath;
        var theme = Normalize(hostTheme);
        // Normalize is exact and case-sensitive, so "Dark" or an unknown value omits the parameter
        // entirely.
        if (theme is not null)
            builder.Query = HostThemeParam + "=" + theme;
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>Map a host theme string to a canonical value, or null for "absent".</summary>
    public static string? Normalize(string? theme) =>
        theme is DarkTheme or LightTheme ? theme : null;
}
