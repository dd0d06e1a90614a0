/*
 * Logs one warning-review report and queues its delivery at best-effort priority, but only when a
 * target, a sender and a design hash are all present. The report is built before that check, so
 * its ReportId appears in the Information line and in any later warning.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>Build and queue the durable snapshot of one committed-apply warning tally.</summary>
public static class WarningReviewReporter
{
    public static void Queue(
        WarningReviewDigest digest,
        string baseHash,
        bool committed,
        WarningReviewTarget? target,
        BackgroundSender? sender,
        Action<string> information,
        Action<string> warning)
    {
        var report = WarningReviewEventFactory.Build(
            digest, baseHash ?? "unknown", committed);
        // Sums the per-row Count values; omitted occurrences are reported beside this figure, not
        // added into it.
        var observations = digest.Rows.Sum(row => row.Count);
        information(
            $"[apply] warning review {report.Payload.ReportId} for {baseHash}: "
            + $"{digest.Rows.Count} patterns, {observations} observations, {digest.OmittedOccurrences} omitted");
        // A null baseHash still yields a report built with "unknown", but nothing is sent, and the
        // tally survives only in the Information log.
        if (target is null || sender is null || baseHash is null)
        {
            warning(
                $"[apply] warning review {report.Payload.ReportId} for {baseHash} not delivered: no session, sender or attempted design; {digest.Rows.Count} patterns and {observations} observations are in the Information tally");
            return;
        }

        // The record copy made by with carries the target's SourceProjectId, and the queued
        // closure sends this copy.
        report = report with { SourceProjectId = target.SourceProjectId };
        var description = $"revit-warning-review {report.Payload.ReportId} design={baseHash} "
            + $"patterns={digest.Rows.Count} observations={observations}";
        sender.Enqueue(new SendItem(
            SendPriority.BestEffort,
            description,
            async ct =>
            {
                using var response = await target.Client.PostWarningReviewAsync(
                    target.SessionId, target.SessionToken, report, ct).ConfigureAwait(false);
                var conclusion = await SendResult.OfResponseAsync(response, ct).ConfigureAwait(false);
                // Any outcome other than Delivered is logged as a warning and still returned to
                // the sender.
                if (conclusion.Outcome != SendOutcome.Delivered)
                    warning($"[apply] {description}: delivery failed ({conclusion.Outcome}: {conclusion.Reason})");
                return conclusion;
            }));
    }
}
