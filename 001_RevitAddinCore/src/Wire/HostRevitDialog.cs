using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A Revit dialog carried in a host-hold payload, with the number of
/// queued changes.
/// </summary>
public sealed record HostRevitDialog
{
    /// <summary>
    /// DialogId, QueuedChanges and Title are required, so JSON missing any of them fails to
    /// deserialize.
    /// </summary>
    [JsonPropertyName("dialog_id")]
    public required string DialogId { get; init; }

    [JsonPropertyName("message")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }

    [JsonPropertyName("queued_changes")]
    public required long QueuedChanges { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }
}
