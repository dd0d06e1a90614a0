/*
 * Reads IFC export classes declared by named FamilyInstance entities in a model snapshot,
 * validates them, and keys them by entity name. RequiresCarry then checks a declared class against
 * the native instance or type override. It decides whether the class must be written or already
 * matches, and throws on a conflict.
 */
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public static class FamilyIfcExportClass
{
    public static IReadOnlyDictionary<string, string> Declarations(
        ModelSnapshot snapshot)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entity in snapshot.Entities.Where(
                     entity => entity.Type == "FamilyInstance" &&
                               !string.IsNullOrEmpty(entity.Name)))
        {
            // `data.ifc_type` is optional; its absence declares no target
            // (unknown keys and the family's type_name/template are ignored).
            if (!entity.Data.TryGetProperty("ifc_type", out var element) ||
                element.ValueKind == JsonValueKind.Null) continue;
            // An empty string declares nothing, while a non-string value makes GetString throw.
            if (element.GetString() is not {} declared || declared.Length == 0) continue;
            if (!ImportedMeshContract.IsIfcClass(declared))
                throw new InvalidOperationException("The family declares an invalid IFC export class.");
            // Two entities with the same name make Add throw.
            result.Add(entity.Name!, declared);
        }
        return result;
    }

    public static bool RequiresCarry(string authored, string? instance, string? type)
    {
        // An instance override takes precedence over the type's override.
        var current = string.IsNullOrWhiteSpace(instance) ? type : instance;
        // It returns true when neither override is set, false when the existing one matches, and
        // throws for any other value.
        if (string.IsNullOrWhiteSpace(current)) return true;
        if (current == authored) return false;
        throw new InvalidOperationException(
            $"The native IFC export override '{current}' conflicts with the design's '{authored}'; " +
            "reconcile it before exporting.");
    }
}
