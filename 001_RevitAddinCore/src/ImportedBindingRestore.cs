/*
 * Turns saved import records into a restore plan for a reopened document's index from IFC GlobalId
 * to element id. Validate checks the records first. Plan then matches each record to a model
 * entity by GlobalId and builds one adoption candidate per match. It splits the ImportAdoptionPlan
 * decisions into selected bindings and discarded observations, each observation with a reason.
 * Reindex applies the plan to a mutable index, and Plan reaches any element lookups only through
 * caller-supplied delegates.
 */
namespace RevitAddin.Core;

using RevitAddin.Core.Wire;

/// <summary>
/// The complete proposed import identity for one reopened document.
/// <c>Selected</c> is the rollout overlay, <c>Observations</c> are current
/// entries to discard, and <c>Claimed</c> are the occupied keys they free.
/// </summary>
public sealed record ImportedBindingRestore(
    IReadOnlyDictionary<string, long> Selected,
    IReadOnlyDictionary<string, string> Observations,
    IReadOnlySet<long> Claimed,
    IReadOnlySet<string> ObservedImports)
{
    public const string InvalidRecordsReason = "The document's imported native bindings are invalid or ambiguous.";
    public const string IdentityConflictReason = "The saved native identity conflicts with the current IFC identity.";

    /// <summary>Reject any non-observable durable record before authority is sought.</summary>
    public static void Validate(IReadOnlyList<ImportedRevitElement> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Ordinal sets of the GlobalIds and UniqueIds seen so far make any repeat of either
        // invalidate the later record.
        HashSet<string> guids = new(StringComparer.Ordinal);
        HashSet<string> nativeIds = new(StringComparer.Ordinal);
        foreach (ImportedRevitElement record in records)
        {
            if (!IsValid(record, guids, nativeIds))
            {
                throw new InvalidOperationException(InvalidRecordsReason);
            }
        }
    }

    /// <summary>Compute one complete decision set without consulting a Revit document.</summary>
    public static ImportedBindingRestore Plan(
        IReadOnlyList<ImportedRevitElement> records,
        ModelSnapshot model,
        IReadOnlyDictionary<string, long> byGuid,
        Func<string, long?> elementIdOf,
        Func<long?, WireEntity, long?> compatibleElementId,
        Func<long, bool>? isMonitoringLinkElement = null)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(byGuid);
        ArgumentNullException.ThrowIfNull(elementIdOf);
        ArgumentNullException.ThrowIfNull(compatibleElementId);

        // Only entities with an IFC GlobalId are indexed, and ToDictionary throws if two entities
        // share one.
        Dictionary<string, WireEntity> entities = model.Entities
            .Where(entity => ForwardTranslator.TryGetIfcGlobalId(entity) is not null)
            .ToDictionary(entity => ForwardTranslator.TryGetIfcGlobalId(entity)!, StringComparer.Ordinal);
        List<ImportAdoptionCandidate> candidates = [];
        HashSet<string> conflicts = new(StringComparer.Ordinal);
        foreach (ImportedRevitElement record in records)
        {
            // A record whose GlobalId is absent from the model yields no candidate, so it lands in
            // neither Selected nor Observations.
            if (!entities.TryGetValue(record.IfcGlobalId, out WireEntity? entity))
            {
                continue;
            }

            if (Candidate(record, entity, byGuid, elementIdOf, compatibleElementId, conflicts, isMonitoringLinkElement) is { } candidate)
            {
                candidates.Add(candidate);
            }
        }

        IReadOnlyList<ImportAdoptionDecision> decisions = ImportAdoptionPlan.Build(candidates);
        Dictionary<string, long> selected = decisions.Where(decision => decision.ElementId is not null)
            .ToDictionary(decision => decision.Candidate.IfcGlobalId, decision => decision.ElementId!.Value, StringComparer.Ordinal);
        // Conflicted GlobalIds get IdentityConflictReason in place of the planner's reason, which
        // separates an identity clash from other refusals.
        Dictionary<string, string> observations = decisions.Where(decision => decision.ElementId is null)
            .ToDictionary(
                decision => decision.Candidate.IfcGlobalId,
                decision => conflicts.Contains(decision.Candidate.IfcGlobalId) ? IdentityConflictReason : decision.Reason,
                StringComparer.Ordinal);
        // Reindex keeps a discarded entry when its GlobalId belongs to an entity that
        // ImportedFamilyScope reports for this model.
        HashSet<string> observedImports = ImportedFamilyScope.ObservedIn(model)
            .Select(observed => ForwardTranslator.TryGetIfcGlobalId(observed.Entity))
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        // Claimed holds the element ids taken by Selected: Selected {A: 5, B: 9} gives Claimed {5,
        // 9}.
        return new(selected, observations, selected.Values.ToHashSet(), observedImports);
    }

    /// <summary>Drop discarded or freed entries, then overlay the selected bindings.</summary>
    public void Reindex(Dictionary<string, long> byGuid)
    {
        ArgumentNullException.ThrowIfNull(byGuid);
        // The ToArray snapshot lets entries be removed without breaking the enumeration.
        foreach ((string guid, long id) in byGuid.ToArray())
        {
            // An entry is dropped if its GlobalId was discarded and is not an observed import, or
            // if a different GlobalId's selected binding claimed its element id.
            if ((Observations.ContainsKey(guid) && !ObservedImports.Contains(guid))
                || (Claimed.Contains(id) && !Selected.ContainsKey(guid)))
            {
                byGuid.Remove(guid);
            }
        }

        // Overlaying after removal lets selected bindings win: byGuid {A: 5, B: 7} with Selected
        // {B: 5} drops A as claimed and sets B to 5, leaving {B: 5}.
        foreach ((string guid, long id) in Selected)
        {
            byGuid[guid] = id;
        }
    }

    private static ImportAdoptionCandidate? Candidate(
        ImportedRevitElement record,
        WireEntity entity,
        IReadOnlyDictionary<string, long> byGuid,
        Func<string, long?> elementIdOf,
        Func<long?, WireEntity, long?> compatibleElementId,
        HashSet<string> conflicts,
        Func<long, bool>? isMonitoringLinkElement)
    {
        // Entities with a blank name, or with no source from ImportAdoptionPlan.SourceFor, produce
        // no candidate.
        if (string.IsNullOrWhiteSpace(entity.Name) || ImportAdoptionPlan.SourceFor(entity, null) is not { } source)
        {
            return null;
        }

        // committed comes from the record's saved UniqueId and current from the existing index
        // entry, each filtered by compatibleElementId against the entity.
        long? committed = compatibleElementId(SavedElementId(record, elementIdOf), entity);
        long? current = compatibleElementId(byGuid.GetValueOrDefault(record.IfcGlobalId), entity);
        // When both survive and differ, the GlobalId is marked conflicted and offered with no
        // element id and a false monitoring flag.
        if (committed is not null && current is not null && committed != current)
        {
            conflicts.Add(record.IfcGlobalId);
            return new(
                entity.Name,
                record.IfcGlobalId,
                null,
                null,
                source.Refusal,
                false);
        }

        // The saved binding takes precedence over the current one; the monitoring check runs only
        // when an id exists and is false without a callback.
        long? candidateId = committed ?? current;
        return new(
            entity.Name,
            record.IfcGlobalId,
            candidateId,
            null,
            source.Refusal,
            candidateId is { } id && (isMonitoringLinkElement?.Invoke(id) ?? false));
    }

    private static long? SavedElementId(
        ImportedRevitElement record,
        Func<string, long?> elementIdOf) =>
        record.UniqueId is null ? null : elementIdOf(record.UniqueId);

    private static bool IsValid(ImportedRevitElement record, HashSet<string> guids, HashSet<string> nativeIds)
    {
        // A null record also fails here, since its GlobalId reads as null.
        string? guid = record?.IfcGlobalId;
        if (guid is null || !ElementBindingIdentity.IsValidIfcGlobalId(guid) || !guids.Add(guid))
        {
            return false;
        }

        // A record naming a native element needs a non-blank, unique UniqueId, and its Reason is
        // then not checked.
        if (record!.UniqueId is not null)
        {
            return !string.IsNullOrWhiteSpace(record.UniqueId) && nativeIds.Add(record.UniqueId);
        }

        // Without a UniqueId, a record is valid only if it carries a non-blank Reason.
        return !string.IsNullOrWhiteSpace(record.Reason);
    }
}
