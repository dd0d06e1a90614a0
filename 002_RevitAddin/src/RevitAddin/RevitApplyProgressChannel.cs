using System.Collections.Generic;
using System.Net.Http;
using Serilog;

namespace RevitAddin;
using global::RevitAddin.Core;

/// <summary>The apply run's own channel to the relay: every post is tagged with
/// the live session, and a failed import from any other session is only
/// logged. The background sender does the sending.</summary>
internal sealed class RevitApplyProgressChannel
{
    private readonly Func<ReverseSession?> _session;
    private readonly ILogger _log;
    private readonly ApplyProgressReporter _reporter;

    public RevitApplyProgressChannel(
        IClock clock,
        Func<ReverseSession?> session,
        ILogger log)
    {
        _session = session;
        _log = log;
        _reporter = new ApplyProgressReporter(clock);
    }

    internal void Send(
        BackgroundSender? sender,
        string documentKey,
        Func<ApplyProgressReporter, ApplyReportTarget, ApplyProgress?> report)
    {
        // The session is read once. The queued post then uses that session's id, token and client
        // even if a different session becomes live before it is sent.
        var live = _session();
        // Without a live session or a sender, the report callback is never invoked, so the
        // reporter's state does not change.
        if (live is null || sender is null)
            return;
        // A null progress from the report means there is nothing to post.
        if (report(_reporter, new ApplyReportTarget(live.SessionId, documentKey)) is not { } progress)
            return;
        // The post runs later on the background sender, with that sender's cancellation token.
        sender.Enqueue(new SendItem(
            SendPriority.Progress,
            "apply-progress",
            async ct =>
            {
                using var response = await live.Client
                    .PostApplyProgressAsync(live.SessionId, live.SessionToken, progress, ct)
                    .ConfigureAwait(false);
                return await SendResult.OfResponseAsync(response, ct).ConfigureAwait(false);
            }));
    }

    /// <summary>An import an apply left unfinished can fail a moment later:
    /// this hears of it and reports the operation held, into the live session
    /// when that is the session that imported.</summary>
    internal void ReportFailedImport(
        BackgroundSender? sender,
        string importSessionId,
        string documentKey,
        int pending,
        IReadOnlyList<HeldElement> held,
        string cause)
    {
        // With no live session, the comparison also fails, and the failure is only logged.
        if (_session()?.SessionId != importSessionId)
        {
            _log.Warning(
                "[import] the import in session {Session} failed, and that is not the live session; only its pane notice shows it: {Cause}",
                importSessionId, cause);
            return;
        }
        // The notice is stamped with the system UTC time, not the injected clock.
        Send(sender, documentKey, (reporter, target) => reporter.AfterFailedImport(
            target, pending, held, NativeOperationHoldNotice.ImportFailed(cause),
            DateTimeOffset.UtcNow));
    }
}
