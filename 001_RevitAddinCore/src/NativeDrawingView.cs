using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// One native drawing view as discovered in a document, which is also the shape of a
/// <c>drawing_views</c> row in <c>drawing_layout.json</c>.
///
/// <see cref="SheetBounds"/> is the combined sheet-space extent of the view. It is
/// <see langword="null"/> for a view with no sheet-space extent, and is then left out of the
/// written row.
/// </summary>
public sealed record NativeDrawingView(
    [property: JsonPropertyName("element_id")] long ElementId,
    [property: JsonPropertyName("unique_id")] string UniqueId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("view_kind")] string ViewKind,
    [property: JsonPropertyName("is_template")] bool IsTemplate,
    [property: JsonPropertyName("view_template_unique_id")] string? ViewTemplateUniqueId,
    [property: JsonPropertyName("level_unique_id")] string? LevelUniqueId,
    [property: JsonPropertyName("level_name")] string? LevelName,
    [property: JsonPropertyName("level_elevation_m")] double? LevelElevationMeters,
    [property: JsonPropertyName("sheet_number")] string? SheetNumber,
    [property: JsonPropertyName("is_placeholder")] bool? IsPlaceholder,
    [property: JsonPropertyName("schedule_category_id")] long? ScheduleCategoryId)
{
    /// <summary>
    /// Whether this view exposes the Scale capability. <c>null</c> when not observed.
    /// </summary>
    [JsonPropertyName("controls_scale")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ControlsScale { get; init; }

    /// <summary>
    /// Whether this view exposes the ViewRange capability. <c>null</c> when not observed.
    /// </summary>
    [JsonPropertyName("controls_view_range")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ControlsViewRange { get; init; }

    /// <summary>
    /// Whether this view exposes the <c>FarClipping</c> capability. <c>null</c> when not observed.
    /// </summary>
    [JsonPropertyName("controls_far_clipping")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ControlsFarClipping { get; init; }

    /// <summary>
    /// The combined sheet-space extent, or <see langword="null"/> when the view has none.
    /// </summary>
    [JsonPropertyName("sheet_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawingBox2? SheetBounds { get; init; }
}

/// <summary>
/// One native drawing placement as discovered in a document, which is also the shape of a
/// <c>drawing_placements</c> row in <c>drawing_layout.json</c>.
///
/// <see cref="SheetUniqueId"/> is present for sheet-resident records and absent otherwise.
///
/// <see cref="BoxBounds"/> is the placement's own footprint; it is <see langword="null"/> when
/// none is known, and is then left out of the written row.
/// </summary>
public sealed record NativeDrawingPlacement(
    [property: JsonPropertyName("element_id")] long ElementId,
    [property: JsonPropertyName("unique_id")] string UniqueId,
    [property: JsonPropertyName("sheet_unique_id")] string? SheetUniqueId,
    [property: JsonPropertyName("view_unique_id")] string ViewUniqueId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("x_m")] double X,
    [property: JsonPropertyName("y_m")] double Y)
{
    /// <summary>
    /// The placement's footprint, or <see langword="null"/> when none is known.
    /// </summary>
    [JsonPropertyName("box_bounds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawingBox2? BoxBounds { get; init; }
}
