namespace RevitAddin.Core;

/// <summary>
///     Remembers how long the last export of each linked document took and reports the
///     documents whose last export ran longer than <see cref="UiWaitCeiling"/>.
/// </summary>
public sealed class LinkExportDurations
{
    /// <summary>The longest export time (5 s) not reported as over the ceiling.</summary>
    public static readonly TimeSpan UiWaitCeiling = TimeSpan.FromSeconds(5);

    public void Record(string documentId, TimeSpan duration)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentId);
        lock (_gate)
            _lastByDocument[documentId] = duration;
    }

    public IReadOnlySet<string> OverTheCeiling()
    {
        lock (_gate)
            return _lastByDocument.Where(pair => pair.Value > UiWaitCeiling).Select(pair => pair.Key).ToHashSet();
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, TimeSpan> _lastByDocument = new();
}
