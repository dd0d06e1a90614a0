/*
 * Rewrites an exported IFC4 file so that occurrences with renamed user-defined property sets, or
 * with an owned fire rating, get their standard-named set rebuilt in place of the old
 * relationships. ReadRelations indexes every property-set relationship by object and set name, and
 * CaptureOwnedFireRatings adds rated objects to that index. BuildPlans and BuildPlan check each
 * affected occurrence and compute a merge, then ApplyPlans creates the new sets and detaches the
 * old relationships. A shared dictionary from id to property handle is filled while sets are read
 * and reused while plans are built and applied. An inconsistency throws through Refuse before any
 * plan is applied.
 */
using System.Runtime.InteropServices;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitStandardPsetProjection
{
    /// <summary>
    /// exportedIds maps an IFC GlobalId to an element id, and ownedFireRatings maps that id to the
    /// rating the exported FireRating must equal. additionalProjection runs on the same open file,
    /// inside the transaction, after the plans are applied. The file is rewritten through
    /// ReplaceExport only after a commit.
    /// </summary>
    internal static void Project(string path, IReadOnlyDictionary<string, long> exportedIds,
        IReadOnlyDictionary<long, string> ownedFireRatings, Action<IFCFile>? additionalProjection = null)
    {
        using var file = IFCFile.Create(new()
        {
            SchemaName = "IFC4"
        });

        file.Read(new()
        {
            FileName = path
        });

        var objects = file.GetInstances("IfcObject", true)
            .ToDictionary(item => item.Id);
        var index = ReadRelations(file);
        // Must follow ReadRelations, because it adds empty entries to index.ByObject so that rated
        // objects without any property set are still visited by BuildPlans.
        var currentFireRatings = CaptureOwnedFireRatings(objects, exportedIds, ownedFireRatings, index);
        var properties = new Dictionary<int, IFCAnyHandle>();
        using (var transaction = new IFCTransaction(file))
        {
            // Plans are built inside the transaction because EnsureOwnedFireRating may already
            // create property instances.
            var plans = BuildPlans(file, objects, index, currentFireRatings, properties);
            // Returning here skips Commit and ReplaceExport, so nothing is written back to path.
            if (plans.Count == 0 && additionalProjection is null) return;

            ApplyPlans(file, plans, index.Relations, properties);
            additionalProjection?.Invoke(file);
            transaction.Commit();
        }

        RevitIfcFileProjection.ReplaceExport(file, path);
    }

    /// <summary>
    /// Builds the lookup from object id to set name to relationships, with names compared
    /// ordinally. When a relationship's definition is not a single instance, all its related
    /// objects are marked unsupported. Definitions that are not IfcPropertySet subtypes are skipped
    /// entirely.
    /// </summary>
    private static PropertyIndex ReadRelations(IFCFile file)
    {
        var relations = new List<Relation>();
        var byObject = new Dictionary<int, Dictionary<string, List<Relation>>>();
        var unsupported = new HashSet<int>();
        foreach (var relationship in file.GetInstances("IfcRelDefinesByProperties", false))
        {
            var definition = relationship.GetAttribute("RelatingPropertyDefinition");
            if (definition.PrimitiveType is not IFCDataPrimitiveType.Instance)
            {
                unsupported.UnionWith(Items(relationship, "RelatedObjects").Select(item => item.Id));
                continue;
            }

            var set = definition.AsInstance();
            if (!set.IsSubTypeOf("IfcPropertySet")) continue;
            var relation = new Relation(relationship, set, Items(relationship, "RelatedObjects").ToArray());
            relations.Add(relation);
            var name = Text(set, "Name");
            foreach (var handle in relation.Objects)
            {
                if (!byObject.TryGetValue(handle.Id, out var sets)) byObject.Add(handle.Id, sets = new(StringComparer.Ordinal));
                if (!sets.TryGetValue(name, out var uses)) sets.Add(name, uses = []);
                uses.Add(relation);
            }
        }

        return new(relations, byObject, unsupported);
    }

    private static Dictionary<int, string> CaptureOwnedFireRatings(Dictionary<int, IFCAnyHandle> objects,
        IReadOnlyDictionary<string, long> exportedIds, IReadOnlyDictionary<long, string> ownedFireRatings,
        PropertyIndex index)
    {
        var current = new Dictionary<int, string>();
        foreach (var item in objects.Values)
        {
            // Objects whose GlobalId is not in exportedIds, or whose id has no owned rating, are
            // skipped.
            if (!exportedIds.TryGetValue(Text(item, "GlobalId"), out var actual) ||
                !ownedFireRatings.TryGetValue(actual, out var rating)) continue;
            current.Add(item.Id, rating);
            index.ByObject.TryAdd(item.Id, new(StringComparer.Ordinal));
        }

        return current;
    }

    private static List<Plan> BuildPlans(IFCFile file, Dictionary<int, IFCAnyHandle> objects, PropertyIndex index,
        Dictionary<int, string> currentFireRatings, Dictionary<int, IFCAnyHandle> properties)
    {
        // Only definitions whose export name differs from their own name take part, keyed by
        // export name, so a set found under that name on an object is a standard set to rebuild.
        var definitions = IfcUserDefinedPsets.Definitions
            .Where(definition => IfcUserDefinedPsets.ExportName(definition.Name) != definition.Name)
            .ToDictionary(definition => IfcUserDefinedPsets.ExportName(definition.Name), StringComparer.Ordinal);
        var plans = new List<Plan>();
        foreach (var (objectId, sets) in index.ByObject)
        {
            var projected = sets.Keys.Where(definitions.ContainsKey).ToHashSet(StringComparer.Ordinal);
            var hasFireRating = currentFireRatings.TryGetValue(objectId, out var fire);
            if (!objects.TryGetValue(objectId, out var item))
            {
                // A standard-named set attached to a handle that is not an IfcObject cannot be
                // rebuilt, so it is refused rather than skipped.
                if (projected.Count > 0) throw Refuse("A standard projection is attached outside an IFC occurrence.");
                continue;
            }

            // A rated object also gets each standard set whose carrier type it is a subtype of,
            // even when none is attached yet; DistinctBy keeps the first carrier listed for a
            // pset.
            if (hasFireRating)
                foreach (var (pset, carrier) in FireRatingCarrier.StandardPsets
                    .DistinctBy(pair => pair.Item1, StringComparer.Ordinal))
                    if (item.IsSubTypeOf(carrier)) projected.Add(IfcUserDefinedPsets.ExportName(pset));

            if (projected.Count == 0) continue;
            // Checked only once projected is non-empty, so unaffected objects with unsupported
            // aggregates pass.
            if (index.UnsupportedObjects.Contains(objectId))
                throw Refuse("An affected occurrence uses an unsupported property-definition aggregate.");
            RequireUniqueNames(sets, projected);
            foreach (var pset in projected)
            {
                var plan = BuildPlan(file, item, definitions[pset], sets, fire, properties);
                if (plan is not null) plans.Add(plan);
            }
        }

        return plans;
    }

    /// <summary>
    /// Returns null when the merge applies nothing. The standard side is read from the first
    /// standard-named relationship, which RequireUniqueNames has proven points at the only set of
    /// that name. The native side is the union of every distinct native-named set. Detach lists all
    /// standard and native relationships so ApplyPlans can unhook the object from them.
    /// </summary>
    private static Plan? BuildPlan(IFCFile file, IFCAnyHandle item, IfcUserDefinedPsets.PsetDefinition definition,
        Dictionary<string, List<Relation>> sets, string? currentFireRating, Dictionary<int, IFCAnyHandle> properties)
    {
        var standardName = IfcUserDefinedPsets.ExportName(definition.Name);
        sets.TryGetValue(standardName, out var standardUses);
        var standard = standardUses is null
            ? new Dictionary<string, int>(StringComparer.Ordinal)
            : Properties(standardUses[0].Set, properties);
        var declared = definition.Properties.Select(property => property.IfcName)
            .ToHashSet(StringComparer.Ordinal);
        if (standard.Keys.Any(property => !declared.Contains(property)))
            throw Refuse($"Projection '{standardName}' contains an undeclared property.");

        sets.TryGetValue(definition.Name, out var nativeUses);
        IReadOnlyDictionary<string, int> native = nativeUses is null
            ? new Dictionary<string, int>(StringComparer.Ordinal)
            : IfcStandardPropertyProjection.UnionNative(nativeUses
                .DistinctBy(relation => relation.Set.Id)
                .Select(relation => Properties(relation.Set, properties)))
              ?? throw Refuse($"The occurrence's '{definition.Name}' property sets name one property twice.");
        // May add a created FireRating to standard, so it must run before Merge reads that
        // dictionary.
        if (currentFireRating is not null && declared.Contains("FireRating"))
            EnsureOwnedFireRating(file, item, currentFireRating, standard, properties);
        var merged = IfcStandardPropertyProjection.Merge(native, standard, currentFireRating is not null);
        // Example: with three standard properties all left unapplied by Merge, 3 equals 3 and no
        // plan is made; with no standard properties and nothing unapplied, 0 equals 0 and no plan
        // is made either.
        if (merged.Unapplied.Count == standard.Count) return null;
        // The retention set name is this fixed prefix followed by the native set name.
        var retainedName = "FennoRa_Native_" + definition.Name;
        RequireRetention(merged.RetainedNative, retainedName, sets, properties);
        return new(item, definition.Name, standardName, retainedName, merged,
            [.. standardUses ?? [], .. nativeUses ?? []]);
    }

    /// <summary>
    /// An existing projected FireRating must be a single value whose string nominal value equals
    /// the owned rating exactly. When there is none, an IfcLabel single value is created and
    /// registered in both properties and projected, so AddSet can later find it by id.
    /// </summary>
    private static void EnsureOwnedFireRating(IFCFile file, IFCAnyHandle item, string current,
        Dictionary<string, int> projected, Dictionary<int, IFCAnyHandle> properties)
    {
        if (projected.TryGetValue("FireRating", out var actual))
        {
            var property = properties[actual];
            if (!property.IsSubTypeOf("IfcPropertySingleValue"))
                throw Refuse("The projected fire rating has an unsupported property representation.");
            var value = property.GetAttribute("NominalValue");
            if (!value.HasValue || value.PrimitiveType != IFCDataPrimitiveType.String ||
                value.AsString() != current)
                throw Refuse($"The exported fire rating of '{Text(item, "GlobalId")}' " +
                    "differs from its owned current carrier.");
            return;
        }

        var created = file.CreateInstance("IfcPropertySingleValue");
        created.SetAttribute("Name", "FireRating");
        created.SetAttribute("NominalValue", IFCData.CreateStringOfType(current, "IfcLabel"));
        properties.Add(created.Id, created);
        projected.Add("FireRating", created.Id);
    }

    /// <summary>
    /// Retained native properties go into a set under name, so that name must not already be
    /// attached to the object. A retained entry whose key differs from the property's own Name is
    /// copied by AddSet as an IfcPropertySingleValue, so only that representation may be renamed.
    /// </summary>
    private static void RequireRetention(IReadOnlyDictionary<string, int> retained, string name,
        Dictionary<string, List<Relation>> sets, Dictionary<int, IFCAnyHandle> properties)
    {
        if (retained.Count > 0 && sets.ContainsKey(name))
            throw Refuse($"The native retention name '{name}' is already in use.");
        foreach (var (propertyName, existing) in retained)
        {
            var property = properties[existing];
            if (propertyName != Text(property, "Name") && !property.IsSubTypeOf("IfcPropertySingleValue"))
                throw Refuse("A displaced native property cannot be retained without changing its representation.");
        }
    }

    /// <summary>
    /// The canonical set is always written under the standard name, even when empty. Retained and
    /// unapplied properties get their own sets only when non-empty, with unapplied ones going back
    /// under the native name. Removals are collected across all plans first, because one
    /// relationship can relate several affected objects.
    /// </summary>
    private static void ApplyPlans(IFCFile file, List<Plan> plans, List<Relation> relations,
        Dictionary<int, IFCAnyHandle> properties)
    {
        var removals = new Dictionary<int, HashSet<int>>();
        foreach (var plan in plans)
        {
            AddSet(file, plan.Object, plan.StandardName, plan.Properties.Canonical, properties);
            if (plan.Properties.RetainedNative.Count > 0)
                AddSet(file, plan.Object, plan.RetainedName, plan.Properties.RetainedNative, properties);
            if (plan.Properties.Unapplied.Count > 0)
                AddSet(file, plan.Object, plan.ProjectionName, plan.Properties.Unapplied, properties);
            foreach (var relation in plan.Detach)
            {
                if (!removals.TryGetValue(relation.Handle.Id, out var ids)) removals.Add(relation.Handle.Id, ids = []);
                ids.Add(plan.Object.Id);
            }
        }

        ApplyRemovals(relations, removals);
    }

    /// <summary>
    /// Example: a relationship relating #10, #11 and #12 with removals {#10, #12} keeps only #11.
    /// When all three are removed, the relationship itself is deleted.
    /// </summary>
    private static void ApplyRemovals(List<Relation> relations, Dictionary<int, HashSet<int>> removals)
    {
        foreach (var relation in relations)
        {
            if (!removals.TryGetValue(relation.Handle.Id, out var ids)) continue;
            var residual = relation.Objects.Where(item => !ids.Contains(item.Id)).ToHashSet();
            if (residual.Count == 0) relation.Handle.Delete();
            else relation.Handle.SetAttribute("RelatedObjects", residual);
        }
    }

    /// <summary>
    /// Several relationships may share one set, which passes. Refusal happens only when one name
    /// maps to two or more distinct set ids, such as sets #40 and #41 with the same name.
    /// </summary>
    private static void RequireUniqueNames(Dictionary<string, List<Relation>> sets, IEnumerable<string> projected)
    {
        foreach (var name in projected)
        {
            if (!sets.TryGetValue(name, out var uses)) continue;
            if (uses.Select(use => use.Set.Id).Distinct().Skip(1).Any())
                throw Refuse($"The occurrence already has distinct property sets named '{name}'.");
        }
    }

    /// <summary>
    /// Maps each property name of set to its handle id and caches the handle in handles for later
    /// lookup by id. An empty or repeated name within one set is refused.
    /// </summary>
    private static Dictionary<string, int> Properties(IFCAnyHandle set, Dictionary<int, IFCAnyHandle> handles)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var property in Items(set, "HasProperties"))
        {
            var name = Text(property, "Name");
            if (name.Length == 0 || !result.TryAdd(name, property.Id))
                throw Refuse("An exported property set has missing or repeated property names.");
            handles.TryAdd(property.Id, property);
        }

        return result;
    }

    /// <summary>
    /// A property whose own Name already matches the requested key is reused as the same handle.
    /// Otherwise a renamed IfcPropertySingleValue copy is made, carrying Description, NominalValue
    /// and Unit when present. The new set and relationship get fresh GlobalIds, and the
    /// relationship relates only item.
    /// </summary>
    private static void AddSet(IFCFile file, IFCAnyHandle item, string name,
        IReadOnlyDictionary<string, int> selected, Dictionary<int, IFCAnyHandle> properties)
    {
        var children = new HashSet<IFCAnyHandle>();
        foreach (var (propertyName, existing) in selected)
        {
            var source = properties[existing];
            if (Text(source, "Name") != propertyName)
            {
                var copy = file.CreateInstance("IfcPropertySingleValue");
                copy.SetAttribute("Name", propertyName);
                foreach (var attribute in new[] { "Description", "NominalValue", "Unit" })
                {
                    var value = source.GetAttribute(attribute);
                    if (value.HasValue) copy.SetAttribute(attribute, value);
                }

                source = copy;
            }

            children.Add(source);
        }

        var set = Root(file, "IfcPropertySet");
        set.SetAttribute("Name", name);
        set.SetAttribute("HasProperties", children);
        var relationship = Root(file, "IfcRelDefinesByProperties");
        relationship.SetAttribute("RelatingPropertyDefinition", set);
        relationship.SetAttribute("RelatedObjects", new HashSet<IFCAnyHandle> { item });
    }

    /// <summary>
    /// Gives the new entity a fresh random Guid encoded through IfcGuidEncoder as its GlobalId.
    /// </summary>
    private static IFCAnyHandle Root(IFCFile file, string type)
    {
        var handle = file.CreateInstance(type);
        handle.SetAttribute("GlobalId", IfcGuidEncoder.ToIfcGuid(Guid.NewGuid()));
        return handle;
    }

    /// <summary>
    /// Returns the instance handles of an aggregate attribute, skipping elements that are not
    /// IFCData.
    /// </summary>
    private static IEnumerable<IFCAnyHandle> Items(IFCAnyHandle handle, string attribute) =>
        handle.GetAttribute(attribute).AsAggregate().OfType<IFCData>().Select(value => value.AsInstance());

    /// <summary>
    /// A missing attribute reads as an empty string, which Properties then refuses as a missing
    /// name.
    /// </summary>
    private static string Text(IFCAnyHandle handle, string attribute)
    {
        var value = handle.GetAttribute(attribute);
        return value.HasValue ? value.AsString() : string.Empty;
    }

    private static InvalidOperationException Refuse(string message) =>
        new("Standard IFC property projection requires review: " + message);

    /// <summary>
    /// Relations feeds ApplyRemovals, ByObject is the per-object lookup, and UnsupportedObjects
    /// lists objects reached through non-instance definitions.
    /// </summary>
    private sealed record PropertyIndex(List<Relation> Relations,
        Dictionary<int, Dictionary<string, List<Relation>>> ByObject, HashSet<int> UnsupportedObjects);

    private sealed record Relation(IFCAnyHandle Handle, IFCAnyHandle Set, IFCAnyHandle[] Objects);

    /// <summary>
    /// ProjectionName is the native set name that receives unapplied properties. Detach holds the
    /// relationships the object is removed from.
    /// </summary>
    private sealed record Plan(IFCAnyHandle Object, string StandardName, string ProjectionName,
        string RetainedName, IfcStandardPropertyProjection.MergeResult Properties,
        IReadOnlyList<Relation> Detach);
}
