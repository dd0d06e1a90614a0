using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The agreement pages the add-in may hand to the system browser: only the exact
/// project-terms and privacy-policy URLs shipped with the add-in.
/// </summary>
public static class AgreementLinkPolicy
{
    /// <summary>
    /// The links are read once, at type initialization. A missing resource or key surfaces as
    /// TypeInitializationException on first use.
    /// </summary>
    private static readonly (string ProjectTerms, string PrivacyPolicy) Links = ReadLinks();

    /// <summary>The page to open for an exact match of a shipped link; null otherwise.</summary>
    public static Uri? SystemBrowserTarget(string? requestedUri)
    {
        // This is an exact ordinal match with no normalization. A trailing slash, a case change or
        // null input all get null.
        if (string.Equals(requestedUri, Links.ProjectTerms, StringComparison.Ordinal))
        {
            return new Uri(Links.ProjectTerms);
        }

        return string.Equals(requestedUri, Links.PrivacyPolicy, StringComparison.Ordinal)
            ? new Uri(Links.PrivacyPolicy)
            : null;
    }

    public static string CouldNotOpenNotice(Uri page)
    {
        ArgumentNullException.ThrowIfNull(page);
        return "Lanlafen AI could not open your browser. To read this agreement, open this page in your browser: " +
               page.AbsoluteUri;
    }

    private static (string ProjectTerms, string PrivacyPolicy) ReadLinks()
    {
        using var stream = typeof(AgreementLinkPolicy).Assembly.GetManifestResourceStream("RevitAddin.Core.AgreementLinks.json")
            ?? throw new InvalidOperationException("Agreement links are missing from the add-in.");
        using var document = JsonDocument.Parse(stream);
        // GetProperty throws when a key is absent. The null checks cover only a JSON null value.
        var projectTerms = document.RootElement.GetProperty("project_terms_url").GetString()
            ?? throw new InvalidOperationException("The project terms URL is missing.");
        var privacyPolicy = document.RootElement.GetProperty("privacy_policy_url").GetString()
            ?? throw new InvalidOperationException("The privacy policy URL is missing.");
        return (projectTerms, privacyPolicy);
    }
}
