using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// B-StairFix (v0.20.1) — additive nullable fields on
/// <see cref="RemovedEntity"/> that the bridge emits on the
/// deferred-ReportStairRekey path (v0.20.1.0014). Field
/// names snake_case to match python <c>RemovedEntity</c> exactly.
/// Each field is null/default on every pre-B-StairFix emitter; the
/// only emitter that writes them is the deferred-ReportStairRekey
/// path introduced in this slice. ADR ForgeResult-v0.20.1
/// §"EmittedEntry" is the normative specification.
/// </summary>
/// <remarks>
/// Consumers reading these fields:
/// - <c>scripts/sync/consume_forge_result.py</c> — reads fan_out +
///   ifc_global_id for ADR-10 §10.3.1 fan-out identity recovery AND
///   previous_entities (orchestrator-side dereference, authoritative)
///   for stair-walker supersede; also reads superseded_by_stair for
///   POINTER ordering.
/// - <c>REV-EXEC/addin/Services/ForgeResult.cs</c> — carries the
///   typed shapes end-to-end; consumes superseded_by_stair during
///   POINTER-present derivation.
/// - <c>scripts/sync/enrich_stair_forge_result.py</c> — reads
///   previous_entities for pure-Python stair enrichment path (the
///   first-party alternative to invoke the bridge binary).
///
/// Per ADR ForgeResult-v0.20.1 §E-minimal the first unshipped field
/// that has any consumer is materialized; v0.20.1.0014 first ships
/// fan_out + ifc_global_id (consumed by python + pwsh) and
/// superseded_by_stair (consumed by pwsh ReportParser). previous_entities
/// is added in v0.20.1.0015 B11.B slice (in-process dual emit
/// per ADR §B11.B; pure-Python consumer enrich_stair_forge_result.py
/// ships in the same slice).
/// </remarks>
public sealed record RemovedEntity
{
    /// <summary>
    /// Wire <c>entity_type</c> discriminator. Reused from
    /// <see cref="RemovedPayload"/>'s vocabulary; passes through
    /// unchanged across the deferred-ReportStairRekey path.
    /// </summary>
    [JsonPropertyName("entity_type")]
    public required string EntityType { get; init; }

    /// <summary>
    /// B-StairFix (v0.20.1) — <c>true</c> on a
    /// <c>RemovedEntity</c> entry whose composite key participated
    /// in a fan-out collision (>1 removed Revit element shared the
    /// same <c>(entity_type, ifc_global_id, name)</c> tuple after the
    /// in-memory removed list was built BUT before forge_result.json
    /// was written). Identity did NOT persist (both old and new may
    /// share the same GlobalId); consumers MUST NOT use fan_out to
    /// derive file relationships — it is observational only.
    /// </summary>
    [JsonPropertyName("fan_out")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? FanOut { get; init; }

    /// <summary>
    /// B-StairFix (v0.20.1) — IFC GlobalId of the parent
    /// Revit element BEFORE the host transaction committed (i.e.
    /// the Stair's GlobalId before its Revit ElementId.IntegerValue
    /// changed). Orchestrator uses this to translate stale ProjectIds
    /// in source files via TRACEABILITY_STALLED. Optional because
    /// <c>collect_previous_identities</c> may fail to harvest the
    /// GlobalId on versions where the API surface differs (graceful
    /// degradation).
    /// </summary>
    [JsonPropertyName("ifc_global_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IfcGlobalId { get; init; }

    /// <summary>
    /// Wire <c>name</c> of the parent Revit element.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// B-StairFix (v0.20.1, per ADR §B11.B) — the
    /// parent Revit element's identity BEFORE the host transaction
    /// committed. Mirror of python <c>RemovedEntity.previous_entities</c>
    /// produced by <c>enrich_stair_forge_result.py</c>.
    ///
    /// Populated by <c>Services/PreviousEntitiesCollector.Collect</c>
    /// only for Stair-typed parents (per ADR §B11.B spike
    /// outcome (i) — universal Revit GUID-reuse, every Stair parent
    /// EID across the 3 corpus models had a matching child orphan).
    /// Always null for non-Stair parents.
    ///
    /// Serialization: omitted from JSON when null
    /// (<see cref="JsonIgnoreCondition.WhenWritingNull"/>) — pre-B11.B
    /// consumers reading the file see <c>null</c> for the field they
    /// already know about; never a schema break. The nested list
    /// emits the full shape (entity_type, global_ids + global_id,
    /// element_ids, element_id) when populated.
    ///
    /// Per ADR §B11.B D-discriminator and ADR §B11.B D-Trap-3
    /// (multi-overload Walls): the GlobalId fed here is read off
    /// the elements retrieved by EID via <c>doc.GetElement</c>,
    /// NEVER iterated from <c>FilteredElementCollector</c> with a
    /// name filter (Walls name-tuple non-unique across corpus
    /// models, ~4096-way fan-out observed).
    /// </summary>
    [JsonPropertyName("previous_entities")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<WireEntity>? PreviousEntities { get; init; }

    /// <summary>
    /// B-StairFix (v0.20.1) — composite
    /// <c>"|"</c>-joined key.segment[] of the canonical identity
    /// tuple that this removed entity transitioned into (post-host-
    /// transaction). Empty string when collection failed (graceful
    /// degradation — fan-out still detected, but no
    /// relationship recorded in forge_result.json).
    /// </summary>
    [JsonPropertyName("rekeyed_to")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RekeyedTo { get; init; }

    /// <summary>
    /// B-StairFix (v0.20.1, per ForgeResult-v0.20.1 §"EmittedEntry") —
    /// the IFC GlobalId (a.k.a. IfcGuid) of the successor Stair that
    /// supersedes this removed entry's parent. Populated by the
    /// .NET-side deferred emit path (<c>CombinedCommand.Execute</c>)
    /// when a removed element turns out to actually BE a Stair that
    /// shifted its Revit ElementId across the host transaction (the
    /// 40-entry class observed in v0.19.3 evidence). The pending
    /// record on the bridge does not carry Previous/Successor
    /// identity directly — the deferred path derives the supersede
    /// pointer post-transaction via element-by-EID retrieval against
    /// the verbatim <c>previous_entities[0].element_id</c>, matching
    /// python's <c>enrich_stair_forge_result.py</c> semantics.
    ///
    /// Wire shape: emitted verbatim as the IFC GlobalId string; never
    /// a Revit ElementId, never a tuple fragment. The
    /// Python consumer's <c>_infer_stair_relationships</c> already
    /// reads the key spelled exactly <c>"superseded_by_stair"</c>; no
    /// consumer wiring change is needed.
    ///
    /// Serialization (additive-nullable pattern): omitted from
    /// JSON when null (<see cref="JsonIgnoreCondition.WhenWritingNull"/>)
    /// — the field is only present on BackupFile entries the bridge
    /// post-processed. Pre-v0.20.1 emitters and pre-v0.20.1 deferred
    /// entries (Branch A inline-stair-assign at <c>CombinedCommand.cs:1126</c>;
    /// Path 1 early-stair-assign at <c>CombinedCommand.cs:812</c>)
    /// replay byte-equal. The enrichment seam's three <c>setdefault</c>
    /// skips at <c>enrich_stair_forge_result.py:678,774,870</c> are
    /// vestigial — the Python helper already short-circuits via
    /// <c>entity_type != "stair"</c> at the line 600 branch selector.
    ///
    /// Consumers reading this field:
    /// - <c>REV-EXEC/addin/Services/ForgeResult.cs:257-535</c> — the
    ///   stair-supersede POINTER-presence derivation
    ///   (<c>previous_entities[0].entity_type == "stair" AND
    ///   superseded_by_stair is non-empty</c> → synthesized stair-
    ///   recreate orchestration hint) and pre-apply stale-host
    ///   TRACEABILITY_STALLED translation.
    /// - <c>scripts/sync/consume_forge_result.py</c> — identity-
    ///   recovery preflight + reconciler policy table on candidate
    ///   POINTER kinds.
    /// </remarks>
    [JsonPropertyName("superseded_by_stair")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SupersededByStair { get; init; }
}
