using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One row of the Stage-4 (M-S9) Revit-warning aggregation in
/// <see cref="InfoPayload.ModelWarning"/> /
/// <see cref="ErrorPayload.ModelWarning"/>. Each row corresponds to one
/// distinct dialog <c>DialogId</c> with structural identity / metadata
/// fields surfaced for downstream consumers (orchestrator diagnostics
/// generation, CI grep, ad-hoc log analysis).
///
/// <para>
/// The per-example file path that v0.13.x emitted has been REMOVED per
/// v0.13.0 remediation CR-03 — the previous sample did not actually
/// correspond to any of the warnings counted (the warning sample was a
/// separate <c>doc.GetWarnings().Take(50)</c> call whose identities
/// were not guaranteed to match the post-load tally).
/// </para>
/// </summary>
public sealed record RevitWarningExample
{
    /// <summary>
    /// Required and always written, even when empty; ids are 64-bit longs.
    /// </summary>
    [JsonPropertyName("element_ids")]
    public required IReadOnlyList<long> ElementIds { get; init; }

    /// <summary>
    /// Omitted from the JSON only when null; an empty list is still written as an empty array, so
    /// consumers must handle both cases.
    /// </summary>
    [JsonPropertyName("select_keys")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SelectKeys { get; init; }

    /// <summary>
    /// Required, so always present on the wire.
    /// </summary>
    [JsonPropertyName("source_names")]
    public required IReadOnlyList<string> SourceNames { get; init; }
}
