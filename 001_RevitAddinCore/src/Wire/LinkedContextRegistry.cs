/*
 * Wraps the list of linked-context entries under a required entries key.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record LinkedContextRegistry
{
    [JsonPropertyName("entries")]
    public required IReadOnlyList<LinkedContextEntry> Entries { get; init; }
}
