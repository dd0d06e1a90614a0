using System.Diagnostics.CodeAnalysis;

namespace RevitAddin.Core;

/// <summary>
/// Builds the backend-resolved billing link for the ordinary user system browser. This is deliberately not a
/// Revit browser-control capability and does not call the localhost callback controller.
/// </summary>
public static class BillingLinkPolicy
{
    public const string BuyPagePath = "/billing/buy";
    public const string BillingHistoryUrl = "https://app.link.com/";

    /// <summary>
    /// System-browser scope. The ordinary buy path must be the configured backend path. The exact Company billing
    /// history URL is a separate capability; never generalize it to an arbitrary link.com path.
    /// </summary>
    public static Uri? SystemBrowserTarget(string? requestedUri, string buyCreditsUrl)
    {
        // The match is exact and ordinal. Any other spelling falls through to buy-page parsing and
        // gets no history shortcut.
        if (string.Equals(requestedUri, BillingHistoryUrl, StringComparison.Ordinal))
        {
            return new Uri(BillingHistoryUrl);
        }
        // Both strings must pass the same buy-page shape. A configured URL that fails it turns the
        // buy path off entirely.
        if (!TryParseBuyPage(buyCreditsUrl, out Uri? buyPage)
            || !TryParseBuyPage(requestedUri, out Uri? requested))
        {
            return null;
        }
        // Host case is ignored but the port must match. Uri reports 443 for https when no port is
        // written, so an implicit and an explicit 443 compare equal.
        if (!string.Equals(requested.Host, buyPage.Host, StringComparison.OrdinalIgnoreCase)
            || requested.Port != buyPage.Port)
        {
            return null;
        }
        // This returns the configured page, never the requested string.
        return buyPage;
    }

    public static string CouldNotOpenNotice(Uri billingPage)
    {
        ArgumentNullException.ThrowIfNull(billingPage);
        // Only the exact history URL gets the history wording; every other page is described as
        // buying credits.
        string action = billingPage.AbsoluteUri == BillingHistoryUrl
            ? "view billing history"
            : "buy credits";
        return "Lanlafen AI could not open your browser. To " + action
            + ", open this page in your browser: " + billingPage.AbsoluteUri;
    }

    private static bool TryParseBuyPage(string? value, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? candidate))
        {
            return false;
        }
        // Any user info, query or fragment rejects the URL, and the path must equal the buy path
        // exactly, case included.
        bool valid = candidate.Scheme == Uri.UriSchemeHttps
            && candidate.UserInfo.Length == 0
            && candidate.Query.Length == 0
            && candidate.Fragment.Length == 0
            && string.Equals(candidate.AbsolutePath, BuyPagePath, StringComparison.Ordinal);
        if (valid)
        {
            uri = candidate;
        }
        return valid;
    }
}
