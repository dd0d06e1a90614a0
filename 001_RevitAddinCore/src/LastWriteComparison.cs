using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitAddin.Core;

/// <summary>
/// How a field read back from Revit is compared with Lanlafen AI's last write of it: which fields
/// only the design can key, which the reader reports only by its own judgment, and which parts of a
/// value are the reader's judgment rather than the element's state.
/// </summary>
public static class LastWriteComparison
{
    // The wire keys of HostTypeStructure's published row.
    private const string StructureField = "family_type_structure";
    private const string LayersWrittenKey = "layers_written_by_fennora";

    /// <summary>
    /// A reference field (<c>base_level_ref</c>, <c>material_ref</c>…) carries the design's key of
    /// what it points at, so only the design can say whether a read of it changed.
    /// </summary>
    public static bool KeyedByTheDesign(string field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return field.EndsWith("_ref", StringComparison.Ordinal);
    }

    /// <summary>
    /// The layer structure of a host type is read only where the reader judges the type's layers
    /// readable, so a last write holding it that this read lacks is not a missing field.
    /// </summary>
    public static bool PresenceIsTheReaders(string field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return field == StructureField;
    }

    /// <summary>
    /// A value without the reader's provenance judgment: who wrote a structure's layers is the
    /// reader's conclusion, not part of the structure, so it is left out of the comparison.
    /// Every other value is returned as it is.
    /// </summary>
    public static JsonElement WithoutTheReadersJudgment(string field, JsonElement value)
    {
        ArgumentNullException.ThrowIfNull(field);
        if (field != StructureField || value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty(LayersWrittenKey, out _))
            return value;
        var structure = JsonNode.Parse(value.GetRawText())!.AsObject();
        structure.Remove(LayersWrittenKey);
        return JsonSerializer.SerializeToElement(structure);
    }
}
