using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>An element's encoded state with its level named as it was before a rename.</summary>
internal static class BindingEncoding
{
    /// <summary>
    /// The element's full state, every text equal to its level's current name put back to
    /// <paramref name="oldName"/>. Read before the rename it is the plain state; read after, it
    /// equals that only when the rename changed nothing but the name.
    /// </summary>
    internal static string Normalised(Element element, string oldName)
    {
        var state = new RevitNativePreservation(element.Document).ReadFull(element);
        var level = (element as View)?.GenLevel ?? element.Document.GetElement(element.LevelId) as Level;
        if (level is null || level.Name == oldName || JsonNode.Parse(state) is not { } root) return state;
        Rename(root, level.Name, oldName);
        return root.ToJsonString();
    }

    private static void Rename(JsonNode node, string current, string old)
    {
        static bool IsCurrent(JsonNode? value, string current) =>
            value is JsonValue text && text.TryGetValue(out string? name) && name == current;
        switch (node)
        {
            case JsonObject obj:
                foreach (var (key, value) in obj.ToList())
                    if (IsCurrent(value, current)) obj[key] = old;
                    else if (value is not null) Rename(value, current, old);
                break;
            case JsonArray array:
                for (int index = 0; index < array.Count; index++)
                    if (IsCurrent(array[index], current)) array[index] = old;
                    else if (array[index] is { } item) Rename(item, current, old);
                break;
        }
    }
}
