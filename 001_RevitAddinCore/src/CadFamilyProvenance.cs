using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Reads the CAD geometry recovery evidence carried by each named family instance
/// of a snapshot and returns, keyed by instance name, the scalar properties of the
/// recovery set (and of the clear floor space set, when present) for IFC export.
/// Instances without source evidence are skipped; malformed evidence throws.
/// </summary>
public static class CadFamilyProvenance
{
    public const string CadRecoveryPsetName = "FennoRa_CadGeometryRecovery";
    public const string ClearFloorSpacePsetName = "FennoRa_ClearFloorSpace";
    public static IReadOnlyDictionary<string, CadFamilyIfcProperties> Collect(ModelSnapshot snapshot)
    {
        // Ordinal keys, so names differing only in case are separate instances; a repeated name
        // makes the Add below throw instead of overwriting.
        var components = new Dictionary<string, CadFamilyIfcProperties>(StringComparer.Ordinal);
        foreach (var entity in snapshot.Entities)
        {
            if (entity.Type != "FamilyInstance" || string.IsNullOrEmpty(entity.Name)) continue;
            // A missing property_sets, recovery set or SourceProducts means no evidence, and the
            // instance is skipped rather than rejected.
            if (!entity.Data.TryGetProperty("property_sets", out var sets) ||
                !sets.TryGetProperty(CadRecoveryPsetName, out var set) ||
                !set.TryGetProperty("SourceProducts", out var products)) continue;
            // SourceProducts holds JSON text nested inside a string, so it is parsed on its own;
            // any other kind is malformed evidence.
            if (products.ValueKind != JsonValueKind.String)
                throw new JsonException("CAD family source evidence must be JSON text.");
            // Only the shape is checked and nothing from this document is kept, so it is disposed
            // at the end of the iteration.
            using var sources = JsonDocument.Parse(products.GetString()!);
            // An empty array throws rather than skips: evidence that is present must name at least
            // one source object.
            if (sources.RootElement.ValueKind != JsonValueKind.Array ||
                sources.RootElement.GetArrayLength() == 0 ||
                sources.RootElement.EnumerateArray().Any(
                    source => source.ValueKind != JsonValueKind.Object))
                throw new JsonException("CAD family source evidence must contain source records.");
            var recovered = new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>(StringComparer.Ordinal)
                { [CadRecoveryPsetName] = Scalars(set) };
            if (sets.TryGetProperty(ClearFloorSpacePsetName, out var clearFloorSpace))
                recovered.Add(ClearFloorSpacePsetName, Scalars(clearFloorSpace));
            components.Add(entity.Name, new CadFamilyIfcProperties(recovered));
        }
        return components;
    }

    private static IReadOnlyDictionary<string, JsonElement> Scalars(JsonElement body)
    {
        var accepted = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in body.EnumerateObject())
        {
            // The IFC classification exporter needs a concrete scalar value for
            // each property. Container values cannot honestly be materialized.
            if (property.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Object or JsonValueKind.Array)
                throw new JsonException("CAD family export properties must be scalar values.");
            // Clone detaches the value from its parent document, so the result outlives the
            // snapshot's parsed JSON.
            accepted.Add(property.Name, property.Value.Clone());
        }
        return accepted;
    }
}
public sealed record CadFamilyIfcProperties(IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> PropertySets);
