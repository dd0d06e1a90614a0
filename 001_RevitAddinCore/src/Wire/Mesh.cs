/*
 * Holds one mesh for the wire as flat lists of vertex coordinates, face indices, colour indices
 * and palette entries, plus an optional label. Every property is dropped from the JSON when null,
 * so an empty Mesh serializes as {}.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record Mesh
{
    [JsonPropertyName("color_index")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<long>? ColorIndex
    {
        get; init;
    }

    /// <summary>
    /// Each palette entry is itself a list of doubles, and nothing here checks its length.
    /// </summary>
    [JsonPropertyName("color_palette")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<IReadOnlyList<double>>? ColorPalette
    {
        get; init;
    }

    [JsonPropertyName("faces")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<long>? Faces { get; init; }

    [JsonPropertyName("label")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label { get; init; }

    [JsonPropertyName("verts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<double>? Verts { get; init; }
}
