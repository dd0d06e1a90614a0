namespace RevitAddin.Update;

/// <summary>
/// The update switches this install runs with: whether payloads are checked for and downloaded
/// at all (<c>FENNORA_ADDIN_UPDATES</c>), and whether a staged payload may replace the running
/// one in this session (<c>FENNORA_ADDIN_LIVE_SWAP</c>) rather than at the next Revit start.
/// </summary>
public readonly record struct AddinUpdateFlags
{
    /// <summary>The variable that turns payload updates off.</summary>
    public const string UpdatesVariable = "FENNORA_ADDIN_UPDATES";

    /// <summary>The variable that turns the in-session swap off.</summary>
    public const string LiveSwapVariable = "FENNORA_ADDIN_LIVE_SWAP";

    public AddinUpdateFlags(bool downloads, bool remoteCheck, bool liveSwap = true)
    {
        _downloads = downloads;
        _remoteCheck = remoteCheck;
        LiveSwapEnabled = liveSwap;
    }

    /// <summary>Payload blobs may be downloaded.</summary>
    private readonly bool _downloads;

    /// <summary>The service may be asked for its payload.</summary>
    private readonly bool _remoteCheck;

    /// <summary>
    /// Updates run only when the service may be asked and its payload downloaded; with either
    /// off, nothing is fetched or staged and the installed payload runs.
    /// </summary>
    public bool UpdatesEnabled => _downloads && _remoteCheck;

    /// <summary>A staged payload may be swapped in during this session.</summary>
    public bool LiveSwapEnabled { get; }

    /// <summary>
    /// Both switches default to on; <c>0</c>, <c>false</c>, <c>off</c> or <c>no</c> (any case)
    /// turns one off.
    /// </summary>
    public static AddinUpdateFlags FromEnvironment()
    {
        var updates = IsOn(Environment.GetEnvironmentVariable(UpdatesVariable));
        return new AddinUpdateFlags(
            downloads: updates,
            remoteCheck: updates,
            liveSwap: IsOn(Environment.GetEnvironmentVariable(LiveSwapVariable)));
    }

    private static bool IsOn(string? value)
    {
        var text = value?.Trim();
        return string.IsNullOrEmpty(text)
            || !(text == "0"
                 || text.Equals("false", StringComparison.OrdinalIgnoreCase)
                 || text.Equals("off", StringComparison.OrdinalIgnoreCase)
                 || text.Equals("no", StringComparison.OrdinalIgnoreCase));
    }
}
