using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The client's immutable diagnostics capture, from which the wire model is derived.
/// </summary>
/// <param name="HostVersion">The Revit version, as built by <see cref="RevitVersion"/>.</param>
/// <param name="AddinVersion">The add-in version with the git suffix, e.g. 0.20.1+gabc1234.dirty.</param>
/// <param name="CaptureErrors">Facts never omitted: a read this client could not complete, by name.</param>
public sealed record FeedbackSnapshot
{
    /// <summary>
    /// Taken as the host gives it; unlike AddinVersion, an empty value gets no "unknown" fallback.
    /// </summary>
    public required string HostVersion { get; init; }

    public required string AddinVersion { get; init; }

    public required FeedbackClientDiagnosticsOrigin Origin { get; init; }

    public required DateTimeOffset CapturedAt { get; init; }

    public FeedbackHostDocument? Document { get; init; }

    public FeedbackHostProcess? Process { get; init; }

    public FeedbackOperation? LastOperation { get; init; }

    /// <summary>
    /// Sent only as the detailed or scrubbed projection the user chose; when no logs are chosen,
    /// the wire carries null.
    /// </summary>
    public IReadOnlyList<FeedbackLogEvent> RecentLog { get; init; } = Array.Empty<FeedbackLogEvent>();

    /// <summary>
    /// Empty means no screenshot, and then screenshot consent is reported false even when the user
    /// included one.
    /// </summary>
    public ReadOnlyMemory<byte> Screenshot { get; init; }

    public IReadOnlyList<string> CaptureErrors { get; init; } = Array.Empty<string>();

    /// <summary>The wire, minus what the user excluded.</summary>
    public FeedbackClientDiagnostics ToDiagnostics(bool includeScreenshot, FeedbackLogChoice log) => new()
    {
        Host = "revit",
        HostVersion = HostVersion,
        AddinVersion = AddinVersion,
        Origin = Origin,
        CapturedAt = CapturedAt.ToString("O", CultureInfo.InvariantCulture),
        Consent = new FeedbackConsent
        {
            Screenshot = includeScreenshot && !Screenshot.IsEmpty,
            Logs = log != FeedbackLogChoice.None
        },
        Document = Document,
        Process = Process,
        LastOperation = LastOperation,
        RecentLog = log switch
        {
            FeedbackLogChoice.Detailed => RecentLog.Select(static entry => entry.Detailed).ToList(),
            FeedbackLogChoice.Scrubbed => RecentLog.Select(static entry => entry.Scrubbed).ToList(),
            _ => null
        },
        CaptureErrors = CaptureErrors
    };

    /// <summary>Assembles the snapshot from the host's reads; a failed client read becomes a named error.</summary>
    public static FeedbackSnapshot FromHost(
        FeedbackHostReads reads,
        FeedbackClientDiagnosticsOrigin origin,
        OperationRecord? lastOperation,
        IReadOnlyList<FeedbackLogEvent> recentLog,
        FeedbackCapture capture,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(capture);
        // Only the process read runs through capture. If it fails, Process is left null and
        // "process: <type>" is added to CaptureErrors instead of a throw. A null or empty add-in
        // version becomes "unknown".
        return new FeedbackSnapshot
        {
            HostVersion = reads.HostVersion,
            AddinVersion = reads.AddinVersion is { Length: > 0 } ? reads.AddinVersion : "unknown",
            Origin = origin,
            CapturedAt = now,
            Document = reads.Document,
            Process = capture.Read("process", () => ReadProcess(now)),
            LastOperation = ToWire(lastOperation),
            RecentLog = recentLog,
            Screenshot = reads.Screenshot,
            CaptureErrors = capture.Errors
        };
    }

    /// <summary>The hostDocument the host would send; an empty project id is left out.</summary>
    public static FeedbackHostDocument HostDocument(
        string? documentId, string? projectId, string? activeViewUniqueId, string? activeViewType, bool? isWorkshared) => new()
    {
        DocumentId = documentId,
        ProjectId = string.IsNullOrEmpty(projectId) ? null : projectId,
        ActiveViewUniqueId = activeViewUniqueId,
        ActiveViewType = activeViewType,
        IsWorkshared = isWorkshared
    };

    /// <summary>The Details tab: every key with <c>null</c> written out and one field per line, for a stranger to read.</summary>
    public static string ToPreviewJson(FeedbackClientDiagnostics diagnostics) =>
        JsonSerializer.Serialize(diagnostics, PreviewJson);

    public static readonly JsonSerializerOptions WireJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Copies the wire settings, so the preview differs from what is sent only in its indentation.
    /// </summary>
    private static readonly JsonSerializerOptions PreviewJson = new(WireJson) { WriteIndented = true };

    /// <summary>
    /// For example, "2025" and "2025.3" give "2025 (2025.3)".
    /// </summary>
    public static string RevitVersion(string versionNumber, string subVersionNumber) =>
        versionNumber + " (" + subVersionNumber + ")";

    /// <summary>
    /// Times use the round-trip "O" format in the invariant culture. An operation with no end keeps
    /// EndedAt null.
    /// </summary>
    public static FeedbackOperation? ToWire(OperationRecord? operation) =>
        operation is null ? null : new FeedbackOperation
        {
            Label = operation.Label,
            StartedAt = operation.StartedAt.ToString("O", CultureInfo.InvariantCulture),
            EndedAt = operation.EndedAt?.ToString("O", CultureInfo.InvariantCulture),
            Canceled = operation.Canceled
        };

    public static FeedbackHostProcess ReadProcess(DateTimeOffset now)
    {
        // The process object is disposed after the read; the numbers are copied out before that.
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        // Uptime is clamped to zero when now falls before the process start time.
        return new FeedbackHostProcess
        {
            WorkingSetBytes = process.WorkingSet64,
            PrivateBytes = process.PrivateMemorySize64,
            TotalCpuSeconds = process.TotalProcessorTime.TotalSeconds,
            UptimeSeconds = Math.Max(0, (now - new DateTimeOffset(process.StartTime)).TotalSeconds)
        };
    }
}
