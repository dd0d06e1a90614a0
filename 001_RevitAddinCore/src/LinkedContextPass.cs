using System.Net;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// Reads the host model's links and brings the service's linked-context registry in step with them. Each changed link is
/// exported and uploaded. The registry then goes out once, last. A link whose file the service weighed and refused is
/// remembered, so the same file is not sent again.
public static class LinkedContextPass
{
    /// The end of a pass in which no registry came back: the service has linked models off.
    private static LinkedContextPassResult FeatureOff { get; } = new(true, null, null, 0);

    /// The end of a pass that sent nothing: no registry was sent, but no failure would fix that either.
    private static LinkedContextPassResult NothingSent { get; } = new(false, null, null, 0);

    /// Reads the service's registry and plans the pass against it. No registry back means the feature is off and nothing is
    /// sent. It then exports and uploads each link to export, first to last, until the service stops the pass. Finally it
    /// sends the registry once, with every link's outcome.
    public static async Task<LinkedContextPassResult> RunAsync(
        IReadOnlyList<LinkInstanceFacts> links,
        ILinkedContextService service,
        ILinkedDocumentExporter exporter,
        LinkExportDurations durations,
        LinkUploadRefusals refusals,
        bool onRequest,
        CancellationToken cancellationToken,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(exporter);
        ArgumentNullException.ThrowIfNull(durations);
        ArgumentNullException.ThrowIfNull(refusals);

        var registry = await service.GetRegistryAsync(cancellationToken).ConfigureAwait(false);
        // With the feature off, the links are not planned or exported at all.
        if (registry is null) return FeatureOff;

        var plan = LinkedContextPlan.Compute(
            links, LinkedContextPlan.StoredStamps(registry), durations.OverTheCeiling(), refusals.Snapshot(), onRequest);

        var outcomes = new Dictionary<string, LinkedContextAck>();
        // Counts links whose upload failed in a transient way. LinkedContextPassEnds.Of reads any
        // count above 0 as a transient end.
        var transientLinks = 0;

        // Each changed link's export and upload, first to last, one service call at a time; the registry goes out once, last.
        foreach (var step in plan.Steps.Where(static step => step.Action == LinkedContextAction.Export))
        {
            var passStep = await ExportAndUploadAsync(
                step.Entry, service, exporter, durations, refusals, log, cancellationToken).ConfigureAwait(false);
            // A stop from any link ends the pass here: later links are not exported, the outcomes
            // gathered so far are dropped, and no registry is sent.
            if (passStep.Stop is { } closed) return closed;
            // Every PassStep built without a Stop carries an outcome, so this is never null. A
            // later step with the same LinkDocumentId replaces the earlier outcome.
            outcomes[step.Entry.LinkDocumentId] = passStep.Outcome!;
            transientLinks += passStep.Transient ? 1 : 0;
        }

        var written = await service.PutRegistryAsync(
            LinkedContextPlan.Registry(plan.Steps, outcomes), cancellationToken).ConfigureAwait(false);
        // A null reply to the registry write also reads as the feature being off, even though the
        // uploads already went out.
        return written is null
            ? FeatureOff
            : new LinkedContextPassResult(false, written, plan.OverflowNotice, transientLinks);
    }

    /// Exports one link and uploads it. A failed export or upload becomes the link's outcome, and the pass moves to the
    /// next link.
    private static async Task<PassStep> ExportAndUploadAsync(
        LinkedContextEntry entry,
        ILinkedContextService service,
        ILinkedDocumentExporter exporter,
        LinkExportDurations durations,
        LinkUploadRefusals refusals,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        LinkExport export;
        try
        {
            // The run's own cancellation leaves the pass uncaught. Any other exception, including
            // an OperationCanceledException while the run's token is not cancelled, becomes this
            // link's ExportFailed.
            export = await exporter.ExportAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (!IsCancellation(failure, cancellationToken))
        {
            log?.Invoke($"Linked model {entry.LinkDocumentId} export failed: {failure.GetType().Name}");
            return new PassStep(LinkedContextOutcomes.ExportFailed, null);
        }

        // An export that never ran ends the pass without sending a registry.
        if (export.Executed is not { } durationValue)
        {
            log?.Invoke($"Linked model {entry.LinkDocumentId} was not exported: its host closed or the link changed first; no registry is sent.");
            // NothingSent has no registry, so LinkedContextPassEnds.Of reads this end as Closing.
            return new PassStep(null, NothingSent);
        }

        // An export that failed leaves no file and nothing is uploaded.
        if (export.Outcome == LinkExportOutcome.Failed) return new PassStep(LinkedContextOutcomes.ExportFailed, null);

        // Only an export that ran and did not fail records its duration. A run that left no file
        // still records it.
        durations.Record(entry.LinkDocumentId, durationValue);

        var file = export.File;
        if (file is null) return new PassStep(LinkedContextOutcomes.NoExportFile, null);

        try
        {
            var ack = await service.UploadAsync(entry, file, cancellationToken).ConfigureAwait(false);
            // A null ack means the feature is off, so the pass ends without sending a registry,
            // even after earlier uploads.
            if (ack is null) return new PassStep(null, FeatureOff);

            // Reached only when an ack came back, so a failed or feature-off upload never counts
            // as accepted.
            refusals.Accepted(entry.LinkDocumentId);
            return new PassStep(ack, null);
        }
        catch (Exception failure) when (!IsCancellation(failure, cancellationToken))
        {
            log?.Invoke($"Linked model {entry.LinkDocumentId} upload failed: {failure.GetType().Name}");
            var outcome = LinkedContextOutcomes.OfUploadFailure(failure);

            // Only the service's weighing of the file (a 413 or a 422) lands in the refusal memory, keyed by the link's stamp.
            var fileWeighing = failure is ServiceRefusalException
            {
                StatusCode: HttpStatusCode.RequestEntityTooLarge or HttpStatusCode.UnprocessableEntity
            };
            // The refusal is keyed by the link's VersionStamp, so it is tied to this version of
            // the link.
            if (fileWeighing) refusals.Record(entry.LinkDocumentId, entry.VersionStamp, outcome.Reason);
            // A transient failure is still recorded as the link's outcome, and it raises the
            // pass's TransientLinks count.
            return new PassStep(outcome, null, LinkedContextOutcomes.IsTransient(failure));
        }
    }

    /// Whether the failure is the run's own cancellation rather than a failure of the link.
    private static bool IsCancellation(Exception failure, CancellationToken cancellationToken) =>
        failure is OperationCanceledException && cancellationToken.IsCancellationRequested;

    /// One link's outcome, or the pass's end when the link stopped the pass.
    private sealed record PassStep(LinkedContextAck? Outcome, LinkedContextPassResult? Stop, bool Transient = false);
}

/// How a link-registry pass ended, read off its finished task.
public static class LinkedContextPassEnds
{
    /// Reads how the linked-models pass ended off its finished task.
    public static LinkedContextPassEnd Of(Task<LinkedContextPassResult> pass, CancellationToken runToken)
    {
        ArgumentNullException.ThrowIfNull(pass);
        // Reading the end needs a finished task; a running one is rejected instead of awaited.
        if (!pass.IsCompleted) throw new ArgumentException("The linked-context pass has not ended.", nameof(pass));

        // A cancellation the run did not ask for is a transient end; one the run asked for is closing.
        if (pass.IsCanceled || pass.Exception?.InnerException is OperationCanceledException) return runToken.IsCancellationRequested
            ? LinkedContextPassEnd.Closing
            : LinkedContextPassEnd.Transient;

        // A failure is transient or persistent by its kind.
        if (pass.Exception?.InnerException is { } failure)
            return LinkedContextOutcomes.IsTransient(failure) ? LinkedContextPassEnd.Transient : LinkedContextPassEnd.Persistent;

        // Arm order matters. FeatureOff (true, null, null, 0) also has a null Registry, so it must
        // match first. NothingSent (false, null, null, 0) then falls to Closing.
        return pass.Result switch
        {
            { FeatureOff: true } => LinkedContextPassEnd.FeatureOff,
            { Registry: null } => LinkedContextPassEnd.Closing,
            { TransientLinks: > 0 } => LinkedContextPassEnd.Transient,
            _ => LinkedContextPassEnd.Settled,
        };
    }
}

/// A log line for the linked-context pass: its level, a message template and the values for the template's properties.
public sealed record LinkedContextLogLine(LinkedContextLogLevel Level, string Template, IReadOnlyList<object?> Values)
{
    /// A line carrying no structured values.
    public LinkedContextLogLine(LinkedContextLogLevel level, string template)
        : this(level, template, Array.Empty<object?>())
    {
    }
}

/// The pass's log wording, built only from the pass's result and the task's failure.
public static class LinkedContextPassReport
{
    /// The lines for a finished pass: how it ended, then the overflow notice if there is one.
    public static IReadOnlyList<LinkedContextLogLine> Lines(
        Task<LinkedContextPassResult> pass, CancellationToken runToken, bool retriesLeft)
    {
        ArgumentNullException.ThrowIfNull(pass);

        // Only the first inner exception of the task's failure is reported.
        var failure = pass.Exception?.InnerException;
        var failureType = failure?.GetType().Name ?? "none";
        var status = failure is HttpRequestException http && http.StatusCode is { } failedStatus ? failedStatus.ToString() : "none";

        // Result is read only from a task that finished successfully. For a failed or cancelled
        // task, passResult stays null and no counts or notice are read.
        var passResult = pass.IsCompletedSuccessfully ? pass.Result : null;

        var lines = new List<LinkedContextLogLine>();
        switch (LinkedContextPassEnds.Of(pass, runToken))
        {
            case LinkedContextPassEnd.Closing:
                lines.Add(new(LinkedContextLogLevel.Information,
                    "[linked-context] the linked model pass sent nothing: its host document or Revit is closing, a link changed while it ran, or the add-in was stopped"));
                break;
            case LinkedContextPassEnd.FeatureOff:
                lines.Add(new(LinkedContextLogLevel.Information,
                    "[linked-context] the service has linked models off; this session reads no links again"));
                break;
            // When the task failed or was cancelled, passResult is null, so the busy-link count
            // reads 0.
            case LinkedContextPassEnd.Transient:
                // A cancelled task is named from its state and reads as a timeout.
                lines.Add(new(LinkedContextLogLevel.Warning,
                    "[linked-context] the linked model pass did not finish ({FailureType}, HTTP {Status}, {TransientLinks} link(s) busy or unreachable); " +
                    (retriesLeft
                        ? "it is retried at a later model update, at most three times"
                        : "its three retries are used, so it is tried again when a link changes or linked models are refreshed"),
                    new object?[] { pass.IsCanceled ? "timeout" : failureType, status, passResult?.TransientLinks ?? 0 }));
                break;
            // The 2xx check must come before the general HttpRequestException branch, because both
            // match an HttpRequestException.
            case LinkedContextPassEnd.Persistent:
                // A 2xx with an unusable body, a refusal by the service, or any other failure with its stack trace.
                if (IsAnUnusableAnswer(failure))
                {
                    lines.Add(new(LinkedContextLogLevel.Warning,
                        "[linked-context] the service answered the linked model pass with an empty or unusable reply ({FailureType}, HTTP {Status}); it is tried again when a link changes or linked models are refreshed",
                        new object?[] { failureType, status }));
                }
                else if (failure is HttpRequestException)
                {
                    lines.Add(new(LinkedContextLogLevel.Warning,
                        "[linked-context] the service refused the linked model pass ({FailureType}, HTTP {Status}); it is tried again when a link changes or linked models are refreshed",
                        new object?[] { failureType, status }));
                }
                else
                {
                    lines.Add(new(LinkedContextLogLevel.Error,
                        "[linked-context] the linked model pass failed ({FailureType}) {StackTrace}",
                        new object?[] { failureType, failure?.StackTrace }));
                }
                break;
        }

        // The notice comes only from a pass that sent its registry. A pass stopped early or turned
        // off carries none.
        if (passResult?.Notice is { } notice)
            lines.Add(new(LinkedContextLogLevel.Warning, "[linked-context] {Notice:l}", new object?[] { notice }));
        return lines;
    }

    /// An HTTP failure that still carries a 2xx status: the reply was empty or unusable.
    private static bool IsAnUnusableAnswer(Exception? failure) =>
        failure is HttpRequestException { StatusCode: { } status } && (int)status is >= 200 and < 300;
}
