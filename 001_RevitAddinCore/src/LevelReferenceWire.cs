namespace RevitAddin.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// The wire's value shapes for a level reference, so every side speaks the same JSON forms.
/// </summary>
public static class LevelReferenceWire
{
    /// <summary>
    /// A level override's value: a two-key object carrying the level name and the resolved story UID (empty when unknown).
    /// </summary>
    public static Dictionary<string, object> OverrideValue(string levelName, string? storyUid)
    {
        ArgumentNullException.ThrowIfNull(levelName);
        // A null UID is written as an empty string. The value is then always two string keys,
        // which is the shape TryReadOverride accepts.
        return new() { ["name"] = levelName, ["ref"] = storyUid ?? string.Empty };
    }

    /// <summary>
    /// Whether two override values (<see cref="OverrideValue" />'s object shape) name the same level; <c>null</c> when either is not of
    /// that shape.
    /// </summary>
    public static bool? SameStory(JsonElement a, JsonElement b)
    {
        // If either value is not in the override shape, there is no verdict and the result is null
        // rather than false.
        if (!TryReadOverride(a, out var refA) || !TryReadOverride(b, out var refB)) return null;
        return refA.Equals(refB);
    }

    /// <summary>Reads the name and story UID of an override's object shape, or false for any other value.</summary>
    private static bool TryReadOverride(JsonElement value, out LevelRef reference)
    {
        reference = LevelRef.Empty;
        // The object must have exactly two properties. An extra key makes it not an override.
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != 2
            || !value.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String
            || !value.TryGetProperty("ref", out var uid) || uid.ValueKind != JsonValueKind.String) return false;
        reference = new(RevitName.FromDsl(name.GetString()), uid.GetString() ?? string.Empty);
        return true;
    }

    /// <summary>
    /// Adds a level reference to a spec's fields: the level name under <paramref name="field" />, and the story UID under
    /// <see cref="RefKey" /> when it is not empty.
    /// </summary>
    public static void AddToSpec(IDictionary<string, object?> fields, string field, string levelName, string? storyUid)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentException.ThrowIfNullOrEmpty(field);
        ArgumentNullException.ThrowIfNull(levelName);
        fields[field] = levelName;
        // Unlike OverrideValue, an empty UID is left out entirely. For example, a field "level"
        // gets its UID under "level_ref" only when there is one.
        if (!string.IsNullOrEmpty(storyUid)) fields[RefKey(field)] = storyUid;
    }

    /// <summary>The key that carries the level's story UID beside the field's name.</summary>
    public static string RefKey(string field) => field + "_ref";
}
