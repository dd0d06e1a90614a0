using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// JSON keys are fixed by the attributes. RelatedUniqueIds is non-nullable, so results carry an
/// empty list rather than null.
/// </summary>
public sealed record NativeDrawingResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("native_unique_id")] string? NativeUniqueId,
    [property: JsonPropertyName("source_id")] string? SourceId,
    [property: JsonPropertyName("purpose")] string? Purpose,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("related_unique_ids")] IReadOnlyList<string> RelatedUniqueIds)
{
    /// <summary>True only when the backend proves no native drawing effect and no counted transaction mutation occurs when false is returned.</summary>
    [JsonPropertyName("definitive_no_effect")]
    public bool DefinitiveNoEffect { get; init; }

    /// <summary>Live materialized placed-view bounds in sheet paper millimetres. Absent when unavailable/unmeasurable.</summary>
    [JsonPropertyName("paper_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawingBox2? PaperBounds { get; init; }

    /// <summary>True when live measured paper geometry is outside the sheet; absent when unmeasured. Never inferred from a plan crop.</summary>
    [JsonPropertyName("out_of_sheet_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? OutOfSheetBounds { get; init; }

    /// <summary>
    /// Copies SourceId, Purpose and Kind from the spec when one is given. DefinitiveNoEffect stays
    /// false, and null paper fields are left out of written JSON.
    /// </summary>
    public static NativeDrawingResult Refused(string reason, NativeDrawingSpec? drawing = null) =>
        new("refused", reason, null, drawing?.SourceId, drawing?.Purpose, drawing?.Kind, Array.Empty<string>());
}
