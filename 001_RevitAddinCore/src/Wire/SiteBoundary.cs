using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Typed ``SiteBoundary`` view — the outer ground polygon
/// (Phase-2.8). An ``additionalProperties``-bearing view.</summary>
/// <remarks>wire-contracts ref:
/// d5ffd1c56c098077ec93eed7c0f27295122cc262</remarks>
public sealed record SiteBoundary : WireEntityData
{
    /// <summary>The XY ground poly the outer ground + setback players cut.</summary>
    [JsonPropertyName("boundary")]
    public required Polygon Boundary { get; init; }

    /// <summary>Optional typed lot-sides surface (read-out
    /// extractor, retro-fit exit): normalized edges + quality. Empty/null for
    /// edge-less boundaries.</summary>
    [JsonPropertyName("edges"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LotLineEdge>? Edges { get; init; }

    /// <summary>Optional per-role linked-model placement
    /// (site_model / context_model), keyed HOST-side. Fully optional: absent ⇒
    /// the host degrades (link-less ingest / origin anchoring + warning).</summary>
    [JsonPropertyName("linked_model_roles"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, LinkedModelRole>? LinkedModelRoles { get; init; }

    /// <summary>Professional-mode per-element property-set overrides (more than
    /// material/structure): element-level ``PropertySets`` beyond the
    /// Features.Toposolids whitelist, keyed ``element_guid → {set → {param →
    /// typed ParamValue}}``. Unknown set / param / foreign GUID ⇒ named
    /// deferral; a DSL delta always wins over the snapshot channel.</summary>
    [JsonPropertyName("property_sets"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? PropertySets { get; init; }
}
