/*
 * Turns a WarningReviewDigest into a RevitWarningsEvent by copying its tally into wire types, with
 * a fixed automation actor and forward_apply reason. Each row and example maps one for one, with
 * FailureId made a string and SelectionKeys carried as SelectKeys.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>Builds durable Client events from typed warning-review projections.</summary>
public static class WarningReviewEventFactory
{
    /// <summary>
    /// Each call draws a new Guid for ReportId, so two builds from one digest give two distinct
    /// reports; SourceProjectId is not set here.
    /// </summary>
    public static RevitWarningsEvent Build(
        WarningReviewDigest digest,
        string baseHash,
        bool committed) =>
        new()
        {
            Actor = "automation",
            Reason = "forward_apply",
            Payload = new RevitWarningsPayload
            {
                ReportId = Guid.NewGuid().ToString(),
                BaseHash = baseHash,
                Committed = committed,
                OmittedOccurrences = digest.OmittedOccurrences,
                RelatedErrorKeys = digest.RelatedErrorKeys,
                Rows = digest.Rows.Select(row => new RevitWarningRow
                {
                    FailureId = row.FailureId.ToString(),
                    Description = row.Description,
                    Count = row.Count,
                    ResolvedCount = row.ResolvedCount,
                    Severity = row.Severity,
                    Examples = row.Examples.Select(example => new RevitWarningExample
                    {
                        ElementIds = example.ElementIds,
                        SourceNames = example.SourceNames,
                        SelectKeys = example.SelectionKeys,
                    }).ToList(),
                    Exceptions = row.Exceptions,
                    FindingKeys = row.FindingKeys,
                }).ToList(),
            },
        };
}
