/*
 * Attaches CAD-family provenance property sets from the accepted checkpoint to the matching
 * products of an IFC export. The constructor pairs each owned, supported inventory entry that has
 * a receipt with exactly one exported GlobalId, recording missing or duplicate exports as misses.
 * Project finds the IFC objects with those GlobalIds and keeps only exact matches. If a property
 * set of any receipt set name is already related to one of them, it throws; otherwise it writes
 * one set per receipt set.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RevitAddin;

/// <summary>A receipt bound to its exact native exported product.</summary>
internal sealed class RevitCadFamilyIfcProjection
{
    /// <summary>
    /// Keyed by exported GlobalId with ordinal comparison; each value holds the native element id
    /// and the properties to write.
    /// </summary>
    private readonly Dictionary<string, Receipt> _receipts = new(StringComparer.Ordinal);
    /// <summary>
    /// Misses from the constructor and from Project accumulate in the same list.
    /// </summary>
    private readonly List<ExportedProductMiss> _misses = [];
    private sealed record Receipt(long NativeId, CadFamilyIfcProperties Properties);

    internal RevitCadFamilyIfcProjection(Document document, IReadOnlyDictionary<string, long> exportedIds)
    {
        var checkpoint = AcceptedCheckpointStorage.Read(document);
        // With no checkpoint or no receipts, both collections stay empty and HasReceipts is false.
        if (checkpoint is null) return;
        var receipts = CadFamilyProvenance.Collect(checkpoint.Snapshot);
        if (receipts.Count == 0) return;
        // exportedIds maps each export id to the native element id it came from; inverting it
        // groups ids per element, for example {"A":7,"B":7} gives bySource[7] = ["A","B"], which
        // is a Duplicate miss.
        var bySource = exportedIds.ToLookup(pair => pair.Value, pair => pair.Key);
        foreach (var native in checkpoint.Inventory)
        {
            if (!native.Owned || !native.Supported || !receipts.TryGetValue(native.SourceName, out var properties)) continue;
            // An inventory entry whose unique id no longer resolves is skipped without recording a
            // miss.
            if (document.GetElement(native.NativeUniqueId) is not { } element) continue;
            var exported = bySource[element.Id.Value].ToArray();
            if (exported.Length != 1)
            {
                _misses.Add(new ExportedProductMiss(element.Id.Value, exported.Length == 0 ? ExportedProductMatch.Missing : ExportedProductMatch.Duplicate));
                continue;
            }
            _receipts.Add(exported[0], new Receipt(element.Id.Value, properties));
        }
    }

    internal bool HasReceipts => _receipts.Count > 0;
    internal IReadOnlyList<ExportedProductMiss> Misses => _misses;

    internal void Project(IFCFile file)
    {
        var exportedTypes = _receipts.Keys.ToDictionary(id => id, _ => new List<IFCAnyHandle>(), StringComparer.Ordinal);
        // The true argument includes subtypes of IfcObject, so every exported product is matched
        // against the receipt GlobalIds.
        foreach (var product in file.GetInstances("IfcObject", true))
            if (exportedTypes.TryGetValue(RevitIfcFileProjection.Text(product, "GlobalId"), out var matches)) matches.Add(product);
        var products = new Dictionary<string, IFCAnyHandle>(StringComparer.Ordinal);
        foreach (var (id, receipt) in _receipts)
        {
            var exported = new List<string>();
            exported.AddRange(exportedTypes[id].Select(product => product.TypeName));
            // Only an Exact match keeps its first product; any other outcome becomes a miss keyed
            // by the native id.
            var match = ExportedProductRule.Match(exported, null);
            if (match == ExportedProductMatch.Exact) products.Add(id, exportedTypes[id][0]);
            else _misses.Add(new ExportedProductMiss(receipt.NativeId, match));
        }
        // This check runs before any set is written, so a conflicting export throws without
        // leaving partial provenance behind.
        foreach (var relationship in file.GetInstances("IfcRelDefinesByProperties", false))
        {
            var existing = relationship.GetAttribute("RelatingPropertyDefinition").AsInstance();
            var name = RevitIfcFileProjection.Text(existing, "Name");
            if (RevitIfcFileProjection.Items(relationship, "RelatedObjects").Any(product =>
                RevitIfcFileProjection.Text(product, "GlobalId") is { } id && products.ContainsKey(id) && _receipts[id].Properties.PropertySets.ContainsKey(name)))
                throw new InvalidOperationException("The export already contains CAD provenance; refusing an ambiguous merge.");
        }
        foreach (var (id, product) in products)
            foreach (var (setName, values) in _receipts[id].Properties.PropertySets)
            {
                // Values that Data cannot map are dropped, and the set is still added even when
                // all of them were dropped.
                var properties = new HashSet<IFCAnyHandle>();
                foreach (var (name, value) in values)
                    if (Data(value) is { } ifcValue) properties.Add(RevitIfcFileProjection.Property(file, name, ifcValue));
                RevitIfcFileProjection.AddPropertySet(file, product, setName, properties);
            }
    }

    /// <summary>
    /// Strings become IfcText, numbers IfcReal and booleans IfcBoolean; null, object and array
    /// values return null.
    /// </summary>
    private static IFCData? Data(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => IFCData.CreateStringOfType(value.GetString()!, "IfcText"),
        JsonValueKind.Number => IFCData.CreateDoubleOfType(value.GetDouble(), "IfcReal"),
        JsonValueKind.True => IFCData.CreateBooleanOfType(true, "IfcBoolean"),
        JsonValueKind.False => IFCData.CreateBooleanOfType(false, "IfcBoolean"),
        _ => null
    };
}
