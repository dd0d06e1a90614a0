using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A run of entities: either a list of <see cref="Entities"/>, or a <see cref="CopyFrom"/> /
/// <see cref="Count"/> pair that repeats an earlier entity.
/// </summary>
public sealed record EntityRun
{
	/// <summary>
	/// Pairs with <see cref="Count"/>: the entity this run copies from.
	/// </summary>
	[JsonPropertyName("copy_from")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public long? CopyFrom { get; init; }
	
	/// <summary>
	/// Pairs with <see cref="CopyFrom"/>: the number of entities in this run.
	/// </summary>
	[JsonPropertyName("count")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public long? Count { get; init; }

	/// <summary>
	/// The entity run items.
	/// </summary>
	[JsonPropertyName("entities")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyList<WireEntity>? Entities { get; init; }
}
