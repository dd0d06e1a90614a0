/*
 * Keeps one saved wall addition as its native unique id plus a normalized copy of its spec, and
 * checks whether later host data still reflects it. The constructor fixes the spec once;
 * IsSupported then gates on wall kind, a non-empty name, a valid IFC global id and the allowed
 * field set. ReflectedBy walks the stored fields against a wire entity and the create-wall command
 * that produced it, and returns true only if every field matches through the recursive Contains
 * comparison.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Retained source authority for one confirmed-saved wall addition.
/// </summary>
public sealed class SavedCheckpointAddition
{
    public SavedCheckpointAddition(string nativeUniqueId, ElementSpec spec)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nativeUniqueId);
        ArgumentNullException.ThrowIfNull(spec);
        NativeUniqueId = nativeUniqueId;
        // The stored spec has ElementId reset to 0, and each field value is passed through
        // ReverseTranslator.ToWireValue into a read-only dictionary with ordinal key comparison.
        Spec = spec with
        {
            ElementId = 0,
            Fields = new ReadOnlyDictionary<string, object?>(spec.Fields.ToDictionary(
                pair => pair.Key, pair => (object?)ReverseTranslator.ToWireValue(pair.Value!), StringComparer.Ordinal)),
        };
    }

    public string NativeUniqueId { get; }
    public ElementSpec Spec { get; }

    /// <summary>First production wall field slice plus neutral wall provenance.</summary>
    internal bool IsSupported
    {
        get
        {
            if (Spec is not { Kind: "WallInstance", Name.Length: > 0 } wall ||
                !ElementBindingIdentity.IsValidIfcGlobalId(wall.IfcGlobalId))
                return false;
            // All six required fields must be present, and no other key is allowed except the
            // optional family_type_structure; a spec missing "flipped", or carrying any extra key,
            // is unsupported.
            if (!RequiredFields.All(wall.Fields.ContainsKey)) return false;
            return wall.Fields.Keys.All(fieldName => fieldName is
                "family_type" or "location_line" or "base_level" or "base_level_ref" or
                "unconnected_height" or "flipped" or "family_type_structure");
        }
    }

    private static readonly string[] RequiredFields =
    [
        "family_type", "location_line", "base_level", "base_level_ref", "unconnected_height", "flipped",
    ];

    internal bool ReflectedBy(Wire.WireEntity entity, IElementCommand command)
    {
        var wall = Spec;
        // Any of these mismatches rejects: a different entity type, a command that is not
        // CreateWallCommand, a missing or different ifc_global_id, or a blank element uid.
        if (entity.Type != wall.Kind || command is not CreateWallCommand source ||
            !entity.Data.TryGetProperty("ifc_global_id", out var identity) ||
            identity.GetString() != wall.IfcGlobalId ||
            string.IsNullOrWhiteSpace(ForwardTranslator.FennoRaElementUid(entity.Data)))
            return false;
        // Serializing the fields to one JSON object lets every value be compared as a JsonElement.
        var expectedFields = JsonSerializer.SerializeToElement(wall.Fields);
        var fields = expectedFields.EnumerateObject();
        while (fields.MoveNext())
        {
            if (fields.Current.Name == "family_type_structure")
            {
                // revit_year is optional; when it is absent, null is passed for the year.
                var year = fields.Current.Value.TryGetProperty("revit_year", out var y)
                    ? y.GetInt32() : (int?)null;
                // The expected structure is checked against one rebuilt from the command's layers
                // and its as-built core boundary, not against the entity data.
                var actual = HostTypeStructure.BuildStructure(source.Layers.Select(layer =>
                        new ReadMaterialLayer(layer.MaterialName.Value, layer.ThicknessMeters, layer.Function)).ToArray(),
                    CoreBoundaryApplication.AsBuilt(source.Layers, source.StatedCore, year), year, null);
                if (actual is null || !Contains(fields.Current.Value, JsonSerializer.SerializeToElement(actual)))
                    return false;
            }
            else if (fields.Current.Name is "base_level" or "base_level_ref")
            {
                // The entity's base_level is an object: "base_level" is matched to its name and
                // "base_level_ref" to its fennora_element_uid.
                if (!entity.Data.TryGetProperty("base_level", out var actualLevel) ||
                    !actualLevel.TryGetProperty(
                        fields.Current.Name == "base_level" ? "name" : "fennora_element_uid",
                        out var level) ||
                    !Contains(fields.Current.Value, level))
                    return false;
            }
            else
            {
                if (!entity.Data.TryGetProperty(fields.Current.Name, out var actual) || !Contains(fields.Current.Value, actual))
                    return false;
            }
        }
        return true;
    }

    private static bool Contains(JsonElement expected, JsonElement actual)
    {
        // An actual object whose only property is "value" is unwrapped first, so expected 3.0
        // matches actual {"value": 3.0}.
        if (actual.ValueKind == JsonValueKind.Object && actual.EnumerateObject().Count() == 1
            && actual.TryGetProperty("value", out var nested))
            actual = nested;
        // For objects, every expected property must match, but extra properties on the actual
        // object are ignored; arrays must match in length and element by element.
        if (expected.ValueKind == JsonValueKind.Object)
            return actual.ValueKind == JsonValueKind.Object &&
                expected.EnumerateObject().All(property =>
                    actual.TryGetProperty(property.Name, out var value) && Contains(property.Value, value));
        if (expected.ValueKind == JsonValueKind.Array)
            return actual.ValueKind == JsonValueKind.Array && expected.GetArrayLength() == actual.GetArrayLength()
                && expected.EnumerateArray().Zip(actual.EnumerateArray()).All(pair => Contains(pair.First, pair.Second));
        return ReverseReadValue.Equivalent("saved_addition", expected, actual);
    }
}
