namespace RevitAddin.Core;

/// <summary>
/// What the add-in tells the service about itself, so a report can be tied back to one install (DESIGN §6.3).
///
/// <para>Built for every request's <c>User-Agent</c> header rather than for the JSON body.</para>
/// </summary>
public static class ClientIdentity
{
    /// <summary>
    /// The environment variable that marks an install as the verifier build.
    /// </summary>
    public const string VerifierEnvVar = "FENNORA_VERIFIER_ENABLED";

    /// <summary>
    /// The identity the add-in announces about itself: its own version, the Revit version and whether it is the
    /// verifier build.
    /// </summary>
    public static string BuildUserAgent(string addinVersion, string revitVersion, bool isVerifier)
    {
        // A null or empty Revit version is announced as "Revit/unknown" so the header always has
        // three parts.
        var revit = string.IsNullOrEmpty(revitVersion) ? "Revit/unknown" : "Revit/" + revitVersion;
        var build = isVerifier ? "Component/verifier" : "Component/production-addin";
        return $"FennoRa-RevitAddin/{addinVersion} {revit} {build}";
    }

    public static bool IsVerifier(string? envValue) => OptInFlag.IsEnabled(envValue);
}
