using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// The dimensions a library family entry carries; each is left out of the JSON
/// when unknown.
/// </summary>
public sealed record LibraryFamilyParams(
    [property: JsonPropertyName("width"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? Width,
    [property: JsonPropertyName("depth"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? Depth,
    [property: JsonPropertyName("height"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? Height);

/// <summary>One entry of the session family list.</summary>
public sealed record LibraryFamilyEntry(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("family")] string Family,
    [property: JsonPropertyName("type_name")] string TypeName,
    [property: JsonPropertyName("type_name_known")] bool TypeNameKnown,
    [property: JsonPropertyName("params")] LibraryFamilyParams Params,
    [property: JsonPropertyName("library")] string Library)
{
    /// <summary>
    /// Always <c>"loadable"</c>: this list holds loadable families.
    /// </summary>
    [JsonPropertyName("family_kind")]
    public string FamilyKind { get; } = "loadable";
}
