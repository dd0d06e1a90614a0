using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The native host and import evidence being considered for adoption.</summary>
/// <param name="SourceName">The imported name unique within the run being grown.</param>
/// <param name="IfcGlobalId">The IFC identity; unique within the run.</param>
/// <param name="ExactElementId">Identity stored by this schema, when present.</param>
/// <param name="TagElementId">Legacy tag identity, when present.</param>
/// <param name="Refusal">A reason the observation cannot carry a command.</param>
/// <param name="IsMonitoringLinkElement">The native element mirrors an element of a linked model.</param>
public sealed record ImportAdoptionCandidate(
    string SourceName,
    string IfcGlobalId,
    long? ExactElementId,
    long? TagElementId,
    string? Refusal = null,
    bool IsMonitoringLinkElement = false);

/// <summary>The deterministic result of reconciling one candidate with existing evidence.</summary>
/// <param name="ElementId">Null means create a new native object.</param>
/// <param name="Reason">Empty for an exact identity match; a refusal note otherwise.</param>
public sealed record ImportAdoptionDecision(
    ImportAdoptionCandidate Candidate,
    long? ElementId,
    string? Reason);

/// <summary>One native host before ownership is assigned.</summary>
/// <param name="Command">Accepted editable intent, when the host can be selected.</param>
/// <param name="Refusal">A practical reason the host cannot carry an accepted command.</param>
public sealed record ImportAdoptionSource(IElementCommand? Command, string? Refusal);

/// <summary>
/// Host reconciliation policy shared by import and its tested non-Revit contract.
/// </summary>
public static class ImportAdoptionPlan
{
    /// <summary>Validates uniqueness, ignores wrong tags, and claims each pre-existing object once.</summary>
    public static IReadOnlyList<ImportAdoptionDecision> Build(
        IEnumerable<ImportAdoptionCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Materialized once because every exact id must be counted before any candidate is
        // decided, and the same list is walked again for the decisions.
        var list = candidates.ToList();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var guids = new HashSet<string>(StringComparer.Ordinal);
        var exactCounts = new Dictionary<long, int>();
        foreach (var candidate in list)
        {
            // Any invalid or duplicate candidate throws for the whole batch; no partial decisions
            // are returned.
            ArgumentException.ThrowIfNullOrWhiteSpace(candidate.SourceName);
            ArgumentException.ThrowIfNullOrWhiteSpace(candidate.IfcGlobalId);
            if (!names.Add(candidate.SourceName) || !guids.Add(candidate.IfcGlobalId))
            {
                throw new ArgumentException(
                    "Imported names and IFC identities must be unique.", nameof(candidates));
            }
            // Counted for every candidate, refused and monitoring ones included, so a refused
            // claim on id 7 still blocks another candidate's claim on 7. Null, zero and negative
            // ids are ignored.
            if (candidate.ExactElementId is > 0) Increment(exactCounts, candidate.ExactElementId.Value);
        }

        // One decision per candidate, in input order.
        return list.Select(candidate => Decide(candidate, exactCounts)).ToList();
    }

    /// <summary>Classifies an import entity without reading or mutating native geometry.</summary>
    public static ImportAdoptionSource? SourceFor(
        WireEntity entity,
        IReadOnlyDictionary<string, IElementCommand>? derived = null)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var exclusion = ImportedFamilyScope.ObservationReasonFor(entity);
        if (exclusion is not null) return new ImportAdoptionSource(null, exclusion);

        var name = entity.Name ?? string.Empty;
        var commands = ForwardTranslator.ExpandEntity(entity);
        // No commands yields no source at all, neither a command nor a refusal.
        if (commands.Count == 0) return null;
        // Adoption needs exactly one command under the entity's own name, compared ordinally; a
        // derived command with that name takes precedence.
        if (commands.Count == 1 && string.Equals(commands[0].SourceName, name, StringComparison.Ordinal))
        {
            return new ImportAdoptionSource(
                derived?.GetValueOrDefault(name) ?? commands[0], null);
        }

        // Fail closed: a missing corresponding command cannot confer host ownership.
        return new ImportAdoptionSource(null, $"Revit holds this object as one element, but the design " +
            $"builds it as {commands.Count} element(s) under other names; the native element is " +
            "preserved and nothing is built beside it.");
    }

    private static void Increment(Dictionary<long, int> counts, long id) => counts[id] = counts.GetValueOrDefault(id) + 1;

    private static ImportAdoptionDecision Decide(
        ImportAdoptionCandidate candidate, IReadOnlyDictionary<long, int> exactCounts)
    {
        // The first matching rule wins: given refusal, then linked-model monitoring, then exact
        // id, then tag.
        if (candidate.Refusal is { } refusal) return new(candidate, null, refusal);
        if (MonitoredElementRule.Blocks(candidate.IsMonitoringLinkElement))
            return new(candidate, null, "The native element monitors an element in a linked model; " +
                "it is preserved without automated ownership.");
        if (candidate.ExactElementId is > 0)
        {
            // This lookup cannot miss, because Build counted every positive exact id. Two
            // candidates naming 42 give a count of 2, and both are refused.
            if (exactCounts[candidate.ExactElementId.Value] != 1)
                return new(candidate, null, "Multiple imported IFC identities resolve to the same native element.");
            return new(candidate, candidate.ExactElementId, string.Empty);
        }
        // Do not trust a raw tag alone. Real models commonly store representation or
        // material labels here.
        if (candidate.TagElementId is not > 0)
        {
            return new(candidate, null,
                "No existing native element has a compatible identity and element type.");
        }
        // A tag never yields an ElementId; it only picks the refusal message.
        var tagId = candidate.TagElementId.Value;
        if (exactCounts.ContainsKey(tagId))
        {
            return new(candidate, null,
                "The source IFC tag refers to another object's native identity.");
        }
        return new(candidate, null,
            "An IFC tag alone cannot establish native ownership; it may be a mark or a shared " +
            "representation tag.");
    }
}
