using System.Reflection;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;
using Serilog.Events;

namespace RevitAddin;

/// <summary>
/// Bug feedback's Revit side. Every read here is guarded by <see cref="FeedbackCapture"/>,
/// so a read the host refuses fails that one fact rather than the submission.
/// </summary>
internal static class RevitFeedbackCapture
{
    /// <summary>
    /// Collects the host version, the add-in version, the bound document's facts and a
    /// screenshot of <paramref name="mainWindow"/>, together with the caller's
    /// <paramref name="origin"/>, the last guarded operation and the recent log lines.
    /// </summary>
    public static FeedbackSnapshot Capture(
        FeedbackClientDiagnosticsOrigin origin,
        Document? document,
        string? projectId,
        OperationGuard guard,
        FeedbackLogRing log,
        nint mainWindow)
    {
        // Each guarded read records its own outcome here, and the capture goes into the snapshot
        // so that failures are reported per fact.
        var capture = new FeedbackCapture();
        // The add-in version is read from the assembly attribute without a guard, and is null when
        // the attribute is absent. With no document there are no document facts.
        var hostReads = new FeedbackHostReads(
            capture.Read("host version", () => HostVersion(document)),
            typeof(App).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion,
            document is null ? null : ReadDocument(capture, document, projectId),
            capture.Read("screenshot", () => RevitScreenshot.CapturePng(mainWindow)));
        // The timestamp is taken in UTC at the end of the capture. A null guard gives no last
        // operation.
        return FeedbackSnapshot.FromHost(
            hostReads,
            origin,
            guard?.LastOperation,
            log.Snapshot(),
            capture,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// With no document the add-in's own recorded version is used. Otherwise the version comes from
    /// the document's application version and sub-version.
    /// </summary>
    private static string HostVersion(Document? document) => document is null
        ? App.RevitVersion
        : FeedbackSnapshot.RevitVersion(
            document.Application.VersionNumber,
            document.Application.SubVersionNumber);

    // Only the one document the panel is bound to, keyed by its save-invariant key.
    private static FeedbackHostDocument ReadDocument(
        FeedbackCapture capture, Document document, string? projectId) => FeedbackSnapshot.HostDocument(
            capture.Read(
                "document",
                () => RevitDocumentKeys.SaveInvariantKeyFor(document, Log.Logger)
                    ?? throw new InvalidOperationException("The document has no readable identity.")),
            projectId,
            capture.Read("view", () => document.ActiveView?.UniqueId),
            capture.Read("view type", () => document.ActiveView is { } view ? view.ViewType.ToString() : null),
            capture.Read("workshared", () => (bool?)document.IsWorkshared));
}
