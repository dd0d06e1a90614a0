using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

// ── EventAccepted ─────────────────────────────────────────────────────────────

/// <summary>
/// The <c>EventAccepted</c> response: <c>{"event_id":"&lt;uuid&gt;",
/// "message":"&lt;human-readable summary&gt;"}</c> — both properties always present.
/// </summary>
public sealed record EventAccepted
{
	/// <summary>
	/// The event id echoed back.
	/// </summary>
	[JsonPropertyName("event_id")]
	public required string EventId { get; init; }

	/// <summary>
	/// A human-readable summary.
	/// </summary>
	[JsonPropertyName("message")]
	public required string Message { get; init; }
}
