/*
 * Pairs a native checkpoint entry with its fields; PostedFields starts as that same dictionary
 * unless set.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public sealed record SavedCheckpointChange(
    NativeCheckpointEntry Entry,
    IReadOnlyDictionary<string, JsonElement> Fields)
{
    public IReadOnlyDictionary<string, JsonElement> PostedFields { get; init; } = Fields;
    public bool OriginUnreadable { get; init; }
}
