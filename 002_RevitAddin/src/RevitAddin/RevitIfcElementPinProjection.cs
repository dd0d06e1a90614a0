/*
 * Writes each accepted, owned element's pin state into an IFC export as a "FennoRa_Element"
 * property set on the matching product. The constructor reads the accepted checkpoint stored in
 * the Revit document and maps each element's exported GlobalId to its pin flag, source name and
 * design uid. Project then walks the IFC file's products, checks that property sets are not shared
 * or duplicated, carries over any identity properties already present, and adds or rewrites the
 * set. Any state it cannot write consistently raises an InvalidOperationException built by Refuse
 * instead of being written partially.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;

namespace RevitAddin;

internal sealed class RevitIfcElementPinProjection
{
    /// <summary>
    /// Keyed by the exported GlobalId that ExportIdentity chose, compared ordinally; it stays empty
    /// when the document holds no accepted checkpoint.
    /// </summary>
    private readonly Dictionary<string, ElementPinExport> _elements =
        new(StringComparer.Ordinal);

    internal RevitIfcElementPinProjection(
        Document document,
        IReadOnlyDictionary<string, long> exportedIds)
    {
        var accepted = AcceptedCheckpointStorage.Read(document);
        if (accepted is null)
            return;
        // Inverts the exported GlobalId-to-element map, because one element id can own several
        // GlobalIds; a missing id yields an empty group rather than an error.
        var identitiesByElement = exportedIds.ToLookup(pair => pair.Value, pair => pair.Key);
        foreach (var entry in accepted.Inventory)
        {
            // Entries that are not owned or not supported, or whose native element no longer
            // resolves, are skipped silently.
            if (!entry.Owned || !entry.Supported || document.GetElement(entry.NativeUniqueId) is not { } element)
                continue;
            var identities = identitiesByElement[element.Id.Value].ToArray();
            if (identities.Length == 0)
            {
                // An unexported element is only an error when it is pinned and stands in for the
                // export phase; an unpinned or out-of-phase element simply carries no pin state.
                if (element.Pinned
                    && RevitCreatorSupport.StandsIn(element, RevitIfcExporter.ExportPhaseId(document)))
                    throw Refuse("A pinned accepted element has no exported identity.");
                continue;
            }
            var acceptedIdentity = ElementBindingIdentity
                .ForSnapshot(accepted.Snapshot, entry.SourceName).IfcGlobalId;
            var accountedIdentity = ExportIdentity(identities, acceptedIdentity);
            // Add throws if two inventory entries resolve to the same GlobalId. The source name is
            // stored only when the identity stamp says it is stamped; otherwise it is null and is
            // neither checked nor written later.
            _elements.Add(accountedIdentity, new ElementPinExport(element.Pinned,
                ElementIdentityStamp.StampsSourceName(entry.SourceName)
                    ? entry.SourceName
                    : null, entry.DesignUid));
        }
    }

    /// <summary>
    /// Prefers the accepted GlobalId, then a lone exported one. For example, ["A","B"] with
    /// accepted "B" gives "B", ["A"] with accepted "X" gives "A", and ["A","B"] with accepted "X"
    /// throws.
    /// </summary>
    internal static string ExportIdentity(
        IReadOnlyList<string> identities,
        string accepted)
    {
        if (identities.Contains(accepted, StringComparer.Ordinal))
            return accepted;
        if (identities.Count == 1)
            return identities[0];
        throw Refuse("An accepted element has ambiguous exported identities.");
    }

    /// <summary>
    /// False when no checkpoint was accepted or no entry matched an exported identity.
    /// </summary>
    internal bool HasElements => _elements.Count > 0;

    internal void Project(IFCFile file)
        => Project(file, _elements);

    /// <summary>
    /// Indexes every property-definition relation both ways before visiting products. Definitions
    /// maps a product step id to its relations, and ownership maps a property set step id to every
    /// product it is related to. The map drives the sharing check in ProjectProduct.
    /// </summary>
    internal static void Project(
        IFCFile file,
        IReadOnlyDictionary<string, ElementPinExport> elements)
    {
        var relations = file.GetInstances("IfcRelDefinesByProperties", false).ToArray();
        var definitions = relations.SelectMany(relation => RevitIfcFileProjection
                .Items(relation, "RelatedObjects")
                .Select(product => (product.StepId, relation)))
            .ToLookup(pair => pair.StepId, pair => pair.relation);
        var ownership = relations.SelectMany(relation => RevitIfcFileProjection
                .Items(relation, "RelatedObjects")
                .Select(product => (definition: relation.GetAttribute(
                    "RelatingPropertyDefinition").AsInstance()!.StepId, product.StepId)))
            .ToLookup(pair => pair.definition, pair => pair.StepId);
        // Step ids of property sets attached to type objects; rewriting one of these would change
        // every instance of the type.
        var typeSets = file.GetInstances("IfcTypeObject", true)
            .Where(type => type.GetAttribute("HasPropertySets").HasValue)
            .SelectMany(type => RevitIfcFileProjection.Items(type, "HasPropertySets"))
            .Select(set => set.StepId).ToHashSet();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var product in file.GetInstances("IfcObject", true))
        {
            var globalId = RevitIfcFileProjection.Text(product, "GlobalId");
            if (!elements.TryGetValue(globalId, out var state))
                continue;
            // A GlobalId that occurs on two products would make the pin state ambiguous, so the
            // second occurrence stops projection.
            if (!seen.Add(globalId))
                throw Refuse("An exported pin state has duplicate product identities.");
            // Only IfcPropertySet definitions are kept, so quantity sets and other definitions are
            // never searched for identity properties.
            var sets = definitions[product.StepId]
                .Select(relation => relation.GetAttribute("RelatingPropertyDefinition").AsInstance())
                .Where(set => set!.IsSubTypeOf("IfcPropertySet"))
                .ToArray()!;
            ProjectProduct(file, product, state, sets, ownership, typeSets);
        }
        // Unpinned elements may lack a product, but a pinned one that was never matched is
        // refused.
        if (elements.Any(pair => pair.Value.Pinned && !seen.Contains(pair.Key)))
            throw Refuse("A pinned exported element has no unique product.");
    }

    /// <summary>
    /// Existing holds field names mapped to property handles. These come from the owned set when
    /// one exists. Otherwise they are the "FennoRa_Element_"-prefixed properties gathered from all
    /// the product's sets. After the identity checks, the Pinned value is replaced and the whole
    /// set is written back as one unit.
    /// </summary>
    private static void ProjectProduct(
        IFCFile file,
        IFCAnyHandle product,
        ElementPinExport state,
        IFCAnyHandle[] sets,
        ILookup<int, int> owners,
        HashSet<int> typeSets)
    {
        var owned = sets.Where(set => RevitIfcFileProjection.Text(set, "Name")
            == "FennoRa_Element").ToArray();
        if (owned.Length > 1)
            throw Refuse("An exported element has duplicate identity property sets.");
        IFCAnyHandle? ownedSet = owned.SingleOrDefault();
        var existing = ownedSet is null ? RawProperties(sets) : Properties(ownedSet);
        // An unpinned element that never carried a Pinned property is left untouched, so unpinned
        // products get no new set.
        if (!state.Pinned && !existing.ContainsKey("Pinned"))
            return;
        // The owned set is rewritten in place, so it must relate to exactly this product and to no
        // type object.
        if (ownedSet is not null && (owners[ownedSet.StepId].Count() != 1
            || typeSets.Contains(ownedSet.StepId)))
            throw Refuse("An exported pin property set is shared with another object.");
        CarryIdentity(file, sets, existing,
            "SourceName", state.SourceName);
        CarryIdentity(file, sets, existing,
            "Uid", state.Uid);
        if (ownedSet is null)
        {
            // Builds fresh property instances from the raw ones' values under the short field
            // names, so the new set does not reuse properties that belong to other sets.
            existing = existing.ToDictionary(pair => pair.Key,
                pair => RevitIfcFileProjection.Property(
                    file, pair.Key, pair.Value.GetAttribute("NominalValue")), StringComparer.Ordinal);
        }
        existing["Pinned"] = RevitIfcFileProjection.Property(
            file, "Pinned",
            IFCData.CreateBooleanOfType(state.Pinned, "IfcBoolean"));
        if (ownedSet is null)
            RevitIfcFileProjection.AddPropertySet(file, product,
                "FennoRa_Element", existing.Values.ToHashSet());
        else ownedSet.SetAttribute("HasProperties", existing.Values.ToHashSet());
    }

    /// <summary>
    /// Duplicated or empty field names throw, because two raw properties for one field cannot be
    /// merged.
    /// </summary>
    private static Dictionary<string, IFCAnyHandle> RawProperties(IEnumerable<IFCAnyHandle> sets)
    {
        var result = new Dictionary<string, IFCAnyHandle>(StringComparer.Ordinal);
        foreach (var property in sets.SelectMany(set =>
            RevitIfcFileProjection.Items(set, "HasProperties")))
        {
            var name = RevitIfcFileProjection.Text(property, "Name");
            if (!name.StartsWith("FennoRa_Element_", StringComparison.Ordinal))
                continue;
            // "FennoRa_Element_Uid" becomes the field "Uid".
            var field = name["FennoRa_Element_".Length..];
            if (field.Length == 0 || !result.TryAdd(field, property))
                throw Refuse("An exported raw element property is empty or duplicated.");
        }
        return result;
    }

    private static Dictionary<string, IFCAnyHandle> Properties(IFCAnyHandle set)
    {
        var result = new Dictionary<string, IFCAnyHandle>(StringComparer.Ordinal);
        foreach (var property in RevitIfcFileProjection.Items(set, "HasProperties"))
            if (!result.TryAdd(RevitIfcFileProjection.Text(property, "Name"), property))
                throw Refuse("An exported identity property is duplicated.");
        return result;
    }

    /// <summary>
    /// Every prior occurrence of "FennoRa_Element_"+name, and any entry under name, must equal the
    /// accepted value, with null treated as "". For example, accepted null against a stored Uid "x"
    /// throws. An accepted "abc" with nothing stored adds a new text property.
    /// </summary>
    private static void CarryIdentity(
        IFCFile file,
        IEnumerable<IFCAnyHandle> sets,
        Dictionary<string, IFCAnyHandle> properties,
        string name,
        string? accepted)
    {
        var carried = sets.SelectMany(set => RevitIfcFileProjection.Items(set, "HasProperties"))
            .Where(property => RevitIfcFileProjection.Text(property, "Name")
                == "FennoRa_Element_" + name).ToArray();
        if (carried.Length > 1 || carried.Any(property => property.GetAttribute("NominalValue").AsString() != (accepted ?? "")) ||
            (properties.TryGetValue(name, out var existing)
                && existing.GetAttribute("NominalValue").AsString() != (accepted ?? "")))
            throw Refuse("An exported pin state carries conflicting element identity.");
        if (!string.IsNullOrEmpty(accepted) && !properties.ContainsKey(name))
            properties.Add(name, RevitIfcFileProjection.TextProperty(file, name, accepted));
    }

    /// <summary>
    /// Builds the exception without throwing it; callers throw it.
    /// </summary>
    private static InvalidOperationException Refuse(string reason)
        => new("IFC pin projection requires review: " + reason);
}
