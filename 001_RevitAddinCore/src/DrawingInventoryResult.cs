/*
 * Defines the JSON records for a document's drawing inventory: a top-level result with flags,
 * optional reason and document identifiers, and lists of views, placements, resources and receipt
 * rows. Wire names come from the JsonPropertyName attributes, so renaming a C# member keeps the
 * JSON shape, but editing an attribute string changes it.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Wire DTO describing a document's drawing inventory: its views, placements,
/// resources and drawing receipts.
/// </summary>
public sealed record DrawingInventoryResult(
	[property: JsonPropertyName("available")] bool Available,
	[property: JsonPropertyName("complete")] bool Complete,
	[property: JsonPropertyName("reason")] string? Reason,
	[property: JsonPropertyName("document_title")] string? DocumentTitle,
	[property: JsonPropertyName("document_creation_guid")] string? DocumentCreationGuid,
	[property: JsonPropertyName("project_id")] string? ProjectId,
	[property: JsonPropertyName("views")] IReadOnlyList<NativeDrawingView> Views,
	[property: JsonPropertyName("placements")] IReadOnlyList<NativeDrawingPlacement> Placements)
{
	/// <summary>
	/// Kept out of the positional constructor with an empty-list default, so existing constructor
	/// calls still compile and an unset value serializes as an empty array rather than null.
	/// </summary>
	[JsonPropertyName("resources")]
	public IReadOnlyList<NativeDrawingResource> Resources { get; init; } = [];

	/// <summary>
	/// Same default pattern as Resources.
	/// </summary>
	[JsonPropertyName("drawing_receipts")]
	public IReadOnlyList<NativeDrawingReceiptRow> DrawingReceipts { get; init; } = [];
}

/// <summary>
/// An inventory entry keyed by UniqueId; family name, view family and elevation may be null.
/// </summary>
public sealed record NativeDrawingResource(
	[property: JsonPropertyName("unique_id")] string UniqueId,
	[property: JsonPropertyName("kind")] string Kind,
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("family_name")] string? FamilyName,
	[property: JsonPropertyName("view_family")] string? ViewFamily,
	[property: JsonPropertyName("elevation_m")] double? ElevationMeters);

/// <summary>
/// Ties a project, branch and source to one native element id, its related ids and a status string.
/// </summary>
public sealed record NativeDrawingReceiptRow(
	[property: JsonPropertyName("project_id")] string ProjectId,
	[property: JsonPropertyName("branch_id")] string BranchId,
	[property: JsonPropertyName("source_id")] string SourceId,
	[property: JsonPropertyName("purpose")] string Purpose,
	[property: JsonPropertyName("kind")] string Kind,
	[property: JsonPropertyName("native_unique_id")] string NativeUniqueId,
	[property: JsonPropertyName("related_unique_ids")] IReadOnlyList<string> RelatedUniqueIds,
	[property: JsonPropertyName("status")] string Status);
