using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitAddin.Core;

/// <summary>
/// A checked Revit view's protective readback, compared across a write by the
/// authority rather than by the author: the same checked view read before and after the write must
/// return the same readback. A view that only one of the two readings names is removed from that
/// reading and reported before the two readings are compared.
/// </summary>
public sealed record ProtectedViewReadings(
    JsonNode Before,
    JsonNode After,
    IReadOnlyList<string> AddedViews,
    IReadOnlyList<string> RemovedViews)
{
    /// <summary>
    /// The two readbacks are equal. <see cref="Of"/> first removes every view that only one of the
    /// readings names, so equality here covers only the views both readings share.
    /// </summary>
    public bool Equal => JsonNode.DeepEquals(Before, After);

    /// <summary>
    /// Builds from <b>raw</b> readbacks. A view named by only one reading is deleted from that reading
    /// and reported as added or removed, and unset and empty text are made alike, so the returned
    /// readings can be compared directly.
    /// </summary>
    public static ProtectedViewReadings Of(string before, string after)
    {
        // Text that is not valid JSON makes Parse throw, so a malformed readback fails the whole
        // comparison instead of producing readings.
        var beforeJson = JsonNode.Parse(before)!;
        var afterJson = JsonNode.Parse(after)!;

        // A view that only one reading names is removed and reported, not compared: leaving it in
        // would make equality depend on a view the other reading never saw.
        var beforeViews = Views(beforeJson);
        // Both view sets are taken from the untouched readings before either is pruned, so pruning
        // one reading never changes what counts as known for the other.
        var afterViews = Views(afterJson);

        // Ordinal sorted sets give the reported lists a stable order and name each view once,
        // however often it appears.
        var addedViews = new SortedSet<string>(StringComparer.Ordinal);
        var removedViews = new SortedSet<string>(StringComparer.Ordinal);
        RemoveUnknown(afterJson, beforeViews, addedViews);
        RemoveUnknown(beforeJson, afterViews, removedViews);

        // Revit does not separate an unset text parameter from text set to the empty string on
        // either surface the readback reads — the getter returns nothing and the element record's
        // HasValue is false for both — so the two must compare equal.
        ClearEmptyText(beforeJson);
        ClearEmptyText(afterJson);

        return new ProtectedViewReadings(
            beforeJson,
            afterJson,
            addedViews.ToArray(),
            removedViews.ToArray());
    }

    private static void ClearEmptyText(JsonNode node)
    {
        // Only a String-storage record that claims hasValue true with a null, missing or empty
        // value is rewritten. A record already at hasValue false is left as is, so both forms end
        // as hasValue false with a null value.
        if (node is JsonObject obj
            && obj["storage"] is JsonValue storage
            && storage.TryGetValue<string>(out var kind)
            && kind == "String"
            && obj["hasValue"] is JsonValue hasValue
            && hasValue.TryGetValue<bool>(out var present)
            && present
            && (obj["value"] is null
                || (obj["value"] is JsonValue v
                    && v.TryGetValue<string>(out var value)
                    && value.Length == 0)))
        {
            obj["hasValue"] = false;
            obj["value"] = null;
        }

        foreach (var child in Children(node))
        {
            ClearEmptyText(child);
        }
    }

    private static string? ViewOf(JsonNode? item) =>
        item is JsonObject obj
        && obj["view"] is JsonValue view
        && view.TryGetValue<string>(out var name)
            ? name
            : null;

    private static HashSet<string> Views(JsonNode reading)
    {
        var views = new HashSet<string>(StringComparer.Ordinal);
        Collect(reading, views);
        return views;
    }

    internal static void Collect(JsonNode node, HashSet<string> views)
    {
        foreach (var child in Children(node))
        {
            // Only an object held directly in an array counts as a view entry. The recursion still
            // reaches arrays at any depth.
            if (node is JsonArray && ViewOf(child) is { } view)
            {
                views.Add(view);
            }

            Collect(child, views);
        }
    }

    private static void RemoveUnknown(JsonNode node, HashSet<string> known, SortedSet<string> unknown)
    {
        if (node is JsonArray views)
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (var i = views.Count - 1; i >= 0; i--)
            {
                if (ViewOf(views[i]) is { } view && !known.Contains(view))
                {
                    unknown.Add(view);
                    views.RemoveAt(i);
                }
            }
        }

        // This recurses after pruning, so removed entries are never descended into, while nested
        // arrays inside kept entries are still pruned.
        foreach (var child in Children(node))
        {
            RemoveUnknown(child, known, unknown);
        }
    }

    private static IEnumerable<JsonNode> Children(JsonNode node) => node switch
    {
        JsonArray array => array,
        JsonObject obj => obj.Select(property => property.Value!),
        _ => [],
    };
}
