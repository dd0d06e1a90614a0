/*
 * Writes group labels into an exported IFC4 file as a "FennoRa_Group" property set holding one
 * "InstanceName" text property. It reads the file at path and collects, for each label key, every
 * IfcRoot whose GlobalId equals it. ExportedProductRule classifies those carriers, and any outcome
 * other than Found becomes a miss under the label's native id. Labels already in the file must
 * match, or the method throws. Inside one IFCTransaction it adds the property set to the remaining
 * products, then hands the file and path to ReplaceExport and returns the misses.
 */
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitIfcGroupLabelProjection
{
    internal static IReadOnlyList<ExportedProductMiss> Project(
        string path,
        IReadOnlyDictionary<string, GroupLabel> labels)
    {
        // With no labels the file is never read or rewritten.
        if (labels.Count == 0)
            return [];

        var options = new IFCFileModelOptions { SchemaName = "IFC4" };
        using var file = IFCFile.Create(options);
        file.Read(new IFCFileReadOptions { FileName = path });
        // Ordinal buckets start empty for every label, so later lookups by label key never fail
        // even when no IfcRoot carries that GlobalId.
        var carriers = labels.Keys.ToDictionary(id => id, _ => new List<IFCAnyHandle>(), StringComparer.Ordinal);
        foreach (var root in file.GetInstances("IfcRoot", true))
        {
            if (carriers.TryGetValue(Text(root, "GlobalId"), out var roots)) roots.Add(root);
        }

        var labeled = new Dictionary<string, IFCAnyHandle>(StringComparer.Ordinal);
        var misses = new List<ExportedProductMiss>();
        foreach (var (ifcGuid, label) in labels)
        {
            var types = carriers[ifcGuid].Select(product => product.TypeName).ToList();
            // The rule sees the type names of all carriers found (zero, one or several). Only
            // Found keeps a product, and that product is the first carrier.
            var miss = ExportedProductRule.Match(types, null);
            if (miss == ExportedProductMatch.Found) labeled.Add(ifcGuid, carriers[ifcGuid][0]);
            else misses.Add(new ExportedProductMiss(label.NativeId, miss));
        }

        // Maps a product's StepId to the label already stored on it in the file.
        var existing = new Dictionary<int, string>();
        foreach (var relationship in file.GetInstances("IfcRelDefinesByProperties", false))
        {
            var definition = relationship.GetAttribute("RelatingPropertyDefinition").AsInstance();
            if (Text(definition, "Name") != "FennoRa_Group") continue;
            var properties = Items(definition, "HasProperties").Where(p => Text(p, "Name") == "InstanceName").ToArray();
            foreach (var product in Items(relationship, "RelatedObjects"))
            {
                var ifcGuid = Text(product, "GlobalId");
                if (!labeled.ContainsKey(ifcGuid)) continue;
                var label = labels[ifcGuid].Label;
                // A labeled product fails if its property set lacks exactly one InstanceName,
                // holds a different value, or appears in a second "FennoRa_Group" relationship,
                // where TryAdd returns false.
                if (properties.Length != 1 || Text(properties[0], "NominalValue") != label || !existing.TryAdd(product.StepId, label))
                    throw new InvalidOperationException("The exported group label conflicts with its native carrier.");
            }
        }
        // When nothing was labeled, the file is left unchanged on disk.
        if (labeled.Count == 0) return misses;

        using (var transaction = new IFCTransaction(file))
        {
            foreach (var (ifcGuid, product) in labeled)
            {
                // Products that already carry the matching label are skipped, so a rerun does not
                // add the set twice.
                if (existing.ContainsKey(product.StepId)) continue;
                RevitIfcFileProjection.AddPropertySet(file, product, "FennoRa_Group",
                    new HashSet<IFCAnyHandle> { RevitIfcFileProjection.TextProperty(file, "InstanceName", labels[ifcGuid].Label) });
            }
            transaction.Commit();
        }
        RevitIfcFileProjection.ReplaceExport(file, path);
        return misses;
    }

    private static string Text(IFCAnyHandle handle, string attribute)
    {
        var value = handle.GetAttribute(attribute);
        // An absent attribute yields an empty string, so GlobalId and Name comparisons simply fail
        // to match.
        return value.HasValue ? value.AsString() : string.Empty;
    }

    private static IEnumerable<IFCAnyHandle> Items(IFCAnyHandle handle, string attribute)
        => handle.GetAttribute(attribute).AsAggregate().OfType<IFCData>().Select(value => value.AsInstance());
}
