/*
 * Rewrites identity data in an exported IFC file for accepted openings. It reads the file at the
 * path and indexes roots by GlobalId, openings by Tag, void relations by opening and aggregate
 * relations by child. It then splits the accepted identities into those baked into their host and
 * general ones. A general identity whose tag matches exactly one opening is checked to void its
 * measured host. It then gets its identity property set and its GlobalId in one transaction, and
 * the file is written back. Any inconsistency throws the InvalidOperationException built by
 * Refuse.
 */
using System.Collections.Immutable;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitIfcOpeningIdentityProjection
{
    internal static OpeningIfcProjection Project(
        string path, IReadOnlyList<OpeningIfcIdentity> accepted, IReadOnlyDictionary<string, long> exportedIds)
    {
        // With nothing to stamp, the file is not read and the caller's map comes back unchanged.
        if (accepted.Count == 0) return new(exportedIds, Array.Empty<OpeningIfcIdentity>(), Array.Empty<ExportedProductMiss>());

        var options = new IFCFileModelOptions { SchemaName = "IFC4" };
        using var file = IFCFile.Create(options);
        file.Read(new IFCFileReadOptions { FileName = path });
        // Roots without a GlobalId all get the key "" from Text, so two of them also count as a
        // duplicate.
        var roots = new Dictionary<string, IFCAnyHandle>(StringComparer.Ordinal);
        foreach (var root in file.GetInstances("IfcRoot", true))
            if (!roots.TryAdd(Text(root, "GlobalId"), root)) throw Refuse("The export contains duplicate root identities.");
        // exportedIds maps GlobalId to native element id, so this groups file products by native
        // id. For example {"A":5,"B":5} gives two products under 5. GlobalIds absent from the file
        // are dropped.
        var hostProducts = exportedIds.Where(pair => roots.ContainsKey(pair.Key))
            .ToLookup(pair => pair.Value, pair => roots[pair.Key]);
        // Tag(identity) formats NativeId with the invariant culture, so native id 1234 finds
        // openings tagged "1234".
        var byTag = file.GetInstances("IfcOpeningElement", true).ToLookup(item => Text(item, "Tag"), StringComparer.Ordinal);
        // Keyed by the opening's step id; each value is a building element that the opening voids.
        var voids = file.GetInstances("IfcRelVoidsElement", false)
            .ToLookup(item => item.GetAttribute("RelatedOpeningElement").AsInstance().StepId,
                item => item.GetAttribute("RelatingBuildingElement").AsInstance());
        var voidingHosts = voids.SelectMany(group => group).Select(host => host.StepId).ToHashSet();
        var slabs = file.GetInstances("IfcSlab", true).Select(product => product.StepId).ToHashSet();
        var decomposition = file.GetInstances("IfcRelAggregates", false)
            .SelectMany(relation => Items(relation, "RelatedObjects")
                .Select(child => (child.StepId, owner: relation.GetAttribute("RelatingObject").AsInstance())))
            .ToLookup(pair => pair.StepId, pair => pair.owner);
        var roofs = file.GetInstances("IfcRoof", true).Select(product => product.StepId).ToHashSet();
        var exportedHosts = exportedIds.Values.ToHashSet();
        // Key true means IsBakedIntoItsHost accepted the identity. It receives the host kind and
        // the tagged-opening count. It also gets whether the host id was exported and a body type,
        // given only when the host maps to exactly one product. Last comes whether any host
        // product voids something.
        var generallyBaked = accepted.ToLookup(identity =>
        {
            var hosts = hostProducts[identity.HostId].ToArray();
            return OpeningIfcExport.IsBakedIntoItsHost(identity.HostKind, byTag[Tag(identity)].Count(),
                exportedHosts.Contains(identity.HostId),
                hosts.Length == 1 ? BodyType(hosts[0]) : null,
                hosts.Any(product => voidingHosts.Contains(product.StepId)));
        });
        // A voided product is the identity's host when its own GlobalId maps to the host id. For a
        // roof host it also counts when it is a slab aggregated by exactly one roof that maps to
        // the host. Take(2) is enough to tell one owner from many.
        bool direct(IFCAnyHandle product, OpeningIfcIdentity identity)
        {
            if (exportedIds.TryGetValue(Text(product, "GlobalId"), out var owner))
                return owner == identity.HostId;
            if (identity.HostKind != OpeningHostKind.Roof || !slabs.Contains(product.StepId)) return false;
            var assigned = decomposition[product.StepId].Take(2).ToArray();
            return assigned.Length == 1 && roofs.Contains(assigned[0].StepId)
                   && exportedIds.TryGetValue(Text(assigned[0], "GlobalId"), out owner)
                   && owner == identity.HostId;
        }
        var misses = new List<ExportedProductMiss>();
        var generalOpenings = new List<OpeningIfcIdentity>();
        foreach (var identity in generallyBaked[false])
        {
            var types = new List<string>();
            types.AddRange(byTag[Tag(identity)].Select(product => product.TypeName));
            // The match result is kept only on the miss record.
            var match = ExportedProductRule.Match(types, null);
            // Only identities whose tag resolves to exactly one exported opening are stamped; the
            // others are reported as misses.
            if (types.Count == 1) generalOpenings.Add(identity);
            else misses.Add(new(identity.NativeId, match));
        }
        // No general opening qualified, so the file is left untouched and the original map is
        // returned.
        if (generalOpenings.Count == 0)
            return new(exportedIds, new List<OpeningIfcIdentity> { } .Concat(generallyBaked[true]).ToArray(), misses);
        var openings = new Dictionary<long, IFCAnyHandle>();
        foreach (var identity in generalOpenings)
        {
            // Single holds because the loop above kept only identities with exactly one tagged
            // opening.
            var opening = byTag[Tag(identity)].Single();
            var assigned = voids[opening.StepId].ToArray();
            // The opening must be voided by exactly one relation, and its element must pass
            // direct.
            if (assigned.Length != 1 || !direct(assigned[0], identity))
                throw Refuse($"Opening '{identity.SourceName}' does not void its measured native host.");
            // && binds before ||, so this fires when another root already holds the target
            // GlobalId or when two identities share a NativeId.
            if (roots.TryGetValue(identity.GlobalId, out var owner) && owner.StepId != opening.StepId
                || !openings.TryAdd(identity.NativeId, opening))
                throw Refuse("An accepted opening identity has another owner.");
        }
        // The returned map is built from the original plus each stamped NativeId/GlobalId pair.
        // Refuse is handed in as the error factory.
        var ids = IfcExportedIdentityMap.Rekey(exportedIds,
            generalOpenings.Select(identity => new IfcProjectedIdentity(identity.NativeId, identity.GlobalId)).ToArray(),
            Refuse);
        // Read before the transaction so existing identity sets are found by step id before any
        // edit.
        var sets = IdentitySets(file);
        // Commit runs only after every opening is stamped, so a throw inside skips it.
        using (var transaction = new IFCTransaction(file))
        {
            foreach (var identity in generalOpenings)
            {
                var opening = openings[identity.NativeId];
                // The source name is written only when StampsSourceName allows it; otherwise null
                // is passed on.
                var name = ElementIdentityStamp.StampsSourceName(identity.SourceName) ? identity.SourceName : null;
                // An existing identity set must already agree; only openings without one get a new
                // set.
                if (sets.TryGetValue(opening.StepId, out var identitySet)) RequireExistingIdentity(identitySet, name, identity.Uid);
                else RevitIfcFileProjection.AddElementIdentity(file, opening, name, identity.Uid);
                opening.SetAttribute("GlobalId", identity.GlobalId);
            }
            transaction.Commit();
        }
        // Runs after the commit so the on-disk export reflects the stamped GlobalIds.
        RevitIfcFileProjection.ReplaceExport(file, path);
        return new(ids, new List<OpeningIfcIdentity> { } .Concat(generallyBaked[true]).ToArray(), misses);
    }

    /// <summary>
    /// The type tests run in order, and any element that is not a wall, floor, roof or ceiling is
    /// Unsupported.
    /// </summary>
    internal static OpeningHostKind HostKindOf(Autodesk.Revit.DB.Element host)
        => host is Autodesk.Revit.DB.Wall ? OpeningHostKind.Wall : host is Autodesk.Revit.DB.Floor
            ? OpeningHostKind.Floor : host is Autodesk.Revit.DB.RoofBase ? OpeningHostKind.Roof
            : host is Autodesk.Revit.DB.Ceiling ? OpeningHostKind.Ceiling : OpeningHostKind.Unsupported;

    /// <summary>
    /// Gives the RepresentationType of the single "Body" representation. It returns null with no
    /// representation or with zero or several bodies.
    /// </summary>
    private static string? BodyType(IFCAnyHandle product)
    {
        var representation = product.GetAttribute("Representation");
        if (!representation.HasValue) return null;
        var bodies = Items(representation.AsInstance(), "Representations")
            .Where(representation => Text(representation, "RepresentationIdentifier") == "Body")
            .Select(representation => Text(representation, "RepresentationType")).ToArray();
        return bodies.Length == 1 ? bodies[0] : null;
    }

    private static string Tag(OpeningIfcIdentity identity)
        => identity.NativeId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps each related object's step id to the named property set and whether that set relates to
    /// that object alone. A second set on the same object throws.
    /// </summary>
    private static Dictionary<int, (IFCAnyHandle Definition, bool Solo)> IdentitySets(IFCFile file)
    {
        const string setName = "FennoRa_Element";
        var result = new Dictionary<int, (IFCAnyHandle, bool)>();
        foreach (var relation in file.GetInstances("IfcRelDefinesByProperties", false))
        {
            var definition = relation.GetAttribute("RelatingPropertyDefinition").AsInstance();
            if (Text(definition, "Name") != setName) continue;
            var objects = Items(relation, "RelatedObjects").ToArray();
            foreach (var item in objects)
                if (!result.TryAdd(item.StepId, (definition, objects.Length == 1)))
                    throw Refuse("An exported element has multiple identity property sets.");
        }
        return result;
    }

    private static void RequireExistingIdentity(
        (IFCAnyHandle Definition, bool Solo) existing, string? sourceName, string uid)
    {
        // A missing NominalValue reads as "", and duplicate property names make ToDictionary
        // throw.
        var values = Items(existing.Definition, "HasProperties")
            .ToDictionary(item => Text(item, "Name"), item => item.GetAttribute("NominalValue").HasValue
                ? item.GetAttribute("NominalValue").AsString() : "", StringComparer.Ordinal);
        // A shared set fails, and so does a SourceName or Uid differing from the expected one. A
        // null expected value is compared as "".
        if (!existing.Solo || values.GetValueOrDefault("SourceName", "") != (sourceName ?? "")
            || values.GetValueOrDefault("Uid", "") != (uid ?? ""))
            throw Refuse("The exported opening carries conflicting or shared identity metadata.");
    }

    /// <summary>
    /// Aggregate entries that are not IFCData are skipped rather than failing.
    /// </summary>
    private static IEnumerable<IFCAnyHandle> Items(IFCAnyHandle handle, string attribute)
        => handle.GetAttribute(attribute).AsAggregate().OfType<IFCData>().Select(value => value.AsInstance());

    /// <summary>
    /// Missing attributes read as "" so callers can compare without null checks.
    /// </summary>
    private static string Text(IFCAnyHandle handle, string attribute)
    {
        var value = handle.GetAttribute(attribute);
        return value.HasValue ? value.AsString() : "";
    }

    private static InvalidOperationException Refuse(string reason)
        => new($"Opening IFC identity projection requires review: {reason}");
}
