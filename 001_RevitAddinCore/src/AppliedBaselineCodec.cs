using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Serializes and parses the persisted baseline map. A document store
/// holds one flat string per key, so the map travels as one JSON
/// object (name = serialized <see cref="AppliedBaselineRecord"/>).
/// </summary>
public static class AppliedBaselineCodec
{
    // Counts SERIALIZATIONS of the map on this thread, not characters.
    [ThreadStatic] private static long t_mapSerializations;

    internal static long MapSerializationsOnThisThread => t_mapSerializations;

    public static string Serialize(IReadOnlyDictionary<string, AppliedBaselineRecord> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        t_mapSerializations++;
        // Sorted, so the stored string does not depend on
        // iteration order: two equal maps always serialize to the
        // same string.
        var ordinal = new SortedDictionary<string, AppliedBaselineRecord>(System.StringComparer.Ordinal);
        foreach (var (name, record) in map)
            ordinal[name] = record;
        return JsonSerializer.Serialize(ordinal);
    }

    /// <summary>
    /// Empty or formally invalid JSON deserializes to an empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, AppliedBaselineRecord> Deserialize(
        string? json,
        Action<string>? warn = null)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, AppliedBaselineRecord>(System.StringComparer.Ordinal);
        try
        {
            // A literal null deserializes to null and yields an empty map. A root that is not an
            // object throws and lands in the catch.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, AppliedBaselineRecord>>(json);
            // This is reached only after deserialization succeeded, so the second parse meets JSON
            // that was already accepted.
            if (parsed is not null && warn is not null)
                WarnOfUnreadableHeldRecords(json, parsed, warn);
            return parsed is null
                ? new Dictionary<string, AppliedBaselineRecord>(System.StringComparer.Ordinal)
                : new Dictionary<string, AppliedBaselineRecord>(parsed, System.StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // Only JsonException is caught. The whole map is dropped and no warning is given;
            // other exceptions propagate.
            return new Dictionary<string, AppliedBaselineRecord>(System.StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Warns of every held-back record in the stored text that this
    /// build could not read: it comes back holding nothing, next to
    /// the records that were read as written.
    /// </summary>
    private static void WarnOfUnreadableHeldRecords(
        string json,
        Dictionary<string, AppliedBaselineRecord> map,
        Action<string> warn)
    {
        using var document = JsonDocument.Parse(json);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object)
                continue;
            // A held value that is present in the text but read back as null marks a record this
            // build could not read.
            if (property.Value.TryGetProperty("held", out var held)
                && held.ValueKind != JsonValueKind.Null
                && map.TryGetValue(property.Name, out var record)
                && record.Held is null)
                warn(
                    $"applied baselines: the held-back record of '{property.Name}' is one this add-in cannot read " +
                    $"({held.GetRawText()}); Lanlafen AI's last write to it is taken to be the design");
        }
    }
}
