using System.Collections.Generic;
using System.Text.Json.Serialization;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// One binder-facing Family Standard row. <see cref="Id"/> is an opaque stable token
/// and <see cref="Params"/> is the small common subset only (Type Mark / Model / …).
/// </summary>
public sealed record FamilyTypeItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("family_kind")] string FamilyKind,
    [property: JsonPropertyName("family")] string Family,
    [property: JsonPropertyName("type_name")] string TypeName,
    [property: JsonPropertyName("ifc_type")] string IfcType,
    [property: JsonPropertyName("params")] IReadOnlyDictionary<string, object>? Params)
{
    /// <summary>Human display label; not a stable selection token.</summary>
    public static string DisplayName(string family, string typeName) =>
        $"{family} : {typeName}";
}
