// Stand-in for the native point-cloud library (PointStreamCLI): the licence and update check. The licence server
// stand-in always refuses: no licence is ever valid here, and it offers no newer release.
namespace CLI;

public class QuabevelForRevitLicenseCheck
{
    /// <summary>The version of the installed add-in (this library's assembly version).</summary>
    public string CurrentVersion => typeof(QuabevelForRevitLicenseCheck).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Asks the licence server; the stand-in server refuses every licence.</summary>
    public LicenseCheckResult check() => LicenseServer.Refuse();

    /// <summary>Asks for the newest release of a channel; the stand-in server refuses, so productInfo is left as it is.</summary>
    public LicenseCheckResult latestVersion(ref ProductInfo productInfo, string channel, string platform) => LicenseServer.Refuse();
}

/// <summary>The licence server stand-in: it always refuses.</summary>
internal static class LicenseServer
{
    public static int Requests;

    public static LicenseCheckResult Refuse()
    {
        Interlocked.Increment(ref Requests);
        return LicenseCheckResult.license_invalid;
    }
}
