namespace RevitAddin.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One selected element of an open document, sent to the host as context: identity, kind, optional
/// placement (position and rotation), level, type and family, and optional extents.
/// </summary>
public sealed record HostSelectionItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("x")] double? X = null,
    [property: JsonPropertyName("y")] double? Y = null,
    [property: JsonPropertyName("z")] double? Z = null,
    [property: JsonPropertyName("rotation")] double? Rotation = null,
    [property: JsonPropertyName("level")] string? Level = null,
    [property: JsonPropertyName("type")] string? Type = null,
    [property: JsonPropertyName("family")] string? Family = null,
    [property: JsonPropertyName("width")] double? Width = null,
    [property: JsonPropertyName("depth")] double? Depth = null,
    [property: JsonPropertyName("height")] double? Height = null);

/// <summary>
/// Builds the message that sets the host's selection context. An empty selection clears the context.
/// </summary>
public static class HostSelectionMessage
{
    public const string Kind = "set_host_context";

    public static string Build(string label, IReadOnlyList<HostSelectionItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty selection is serialized without the null-ignoring options, so "context": null
        // is written out and the host clears its context.
        if (items.Count == 0)
            return JsonSerializer.Serialize(new { kind = Kind, context = (object?)null });
        // The anonymous members serialize under their C# names, giving "type", "selection",
        // "label" and "items".
        object context = new { type = "host_selection", selection = new { label, items } };
        return JsonSerializer.Serialize(new { kind = Kind, context }, SerializerOptions);
    }

    /// <summary>
    /// Unset item members, such as placement, level, type, family or extents, are left out of the
    /// JSON instead of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
