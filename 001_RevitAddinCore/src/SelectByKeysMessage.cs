using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The `select_request` message of the Select-by-Keys command contract: an
/// ordered key list. Pure JSON-to-value mapping, no Revit.
/// </summary>
public static class SelectByKeysMessage
{
    public const string Kind = "select_request";

    /// <summary>
    /// Parses a `select_request` payload to its ordered key list; false (with
    /// a reason) when the keys are absent, not an array, empty, or hold
    /// anything but non-empty strings.
    /// </summary>
    public static bool TryParse(JsonElement payload, out IReadOnlyList<string> keys, out string? error)
    {
        // Set up front so every false return leaves keys empty.
        keys = [];
        error = null;
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("keys", out var value)
            || value.ValueKind != JsonValueKind.Array)
        {
            error = $"{Kind} requires a 'keys' array";
            return false;
        }

        var parsed = new List<string>();
        foreach (var element in value.EnumerateArray())
        {
            // Nulls, numbers and empty strings fail the whole request at the first bad item;
            // duplicates pass and order is kept.
            if (element.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(element.GetString()))
            {
                error = $"{Kind} 'keys' must be non-empty strings";
                return false;
            }
            parsed.Add(element.GetString()!);
        }
        // An empty array never enters the loop, so it is caught here.
        if (parsed.Count == 0)
        {
            error = $"{Kind} 'keys' must not be empty";
            return false;
        }

        keys = parsed;
        return true;
    }
}

/// <summary>
/// The read-only `select_state` answer to a `select_request`, carrying the
/// resolved and unresolved counts.
/// </summary>
public static class SelectStateMessage
{
    public const string Type = "select_state";

    /// <summary>
    /// Anonymous member names become the JSON keys message, resolved and unresolved.
    /// </summary>
    public static string Build(int resolved, int unresolved)
        => JsonSerializer.Serialize(new { message = Type, resolved, unresolved });
}
