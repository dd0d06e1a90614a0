/*
 * Adds IfcBuildingStorey entries to an exported IFC file for Revit levels whose story flag is
 * false, then moves products onto those new storeys. Levels are captured once at construction.
 * Project either takes the GlobalId-to-element map from the caller or rebuilds level and element
 * identities from the file's own GlobalId and Tag pairs. The core Project indexes storeys,
 * containment and storey aggregation, then asks IfcDatumStoryPlan which storeys to add and which
 * products to move. It applies the result in one IFCTransaction before replacing the export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;

namespace RevitAddin;

internal sealed class RevitIfcDatumLevelProjection
{
    private readonly Document _document;
    /// <summary>
    /// Uid stamps keyed by Revit element id value; only the public constructor fills this, so for
    /// linked documents it stays empty and AddDatumStory writes no Uid property.
    /// </summary>
    private readonly Dictionary<long, string> _uids = [];
    /// <summary>
    /// Level snapshot with elevations in feet and the story flag set to true when
    /// RevitLevelStoryFlag.Read returns null.
    /// </summary>
    private readonly IfcExportLevel[] _levels;
    /// <summary>
    /// Takes a target storey GlobalId and a role and returns the GlobalId for an added relation or
    /// property; the public constructor ignores both arguments and returns a fresh id on each call.
    /// </summary>
    private readonly Func<string, IfcProjectedRole, string> _addedGlobalId;

    /// <summary>
    /// Only this constructor reads the FennoRaLevelIdentity stamps, so linked documents never get
    /// a Uid property on their added storeys.
    /// </summary>
    internal RevitIfcDatumLevelProjection(Document document)
        : this(document, RevitIfcExporter.GlobalIdFor, (_, _) => RevitIfcFileProjection.FreshGlobalId())
    {
        // Levels without a stamp are skipped, so their datum storeys get no Uid property.
        foreach (var level in new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()) {
            var stamp = FennoRaLevelIdentity.Read(level);
            if (stamp is not null)
                _uids[level.Id.Value] = stamp.Value.Uid;
        }
    }

    private RevitIfcDatumLevelProjection(Document document, Func<Element, string> levelGlobalId, Func<string, IfcProjectedRole, string> addedGlobalId)
    {
        _document = document;
        _addedGlobalId = addedGlobalId;
        // Every Level is taken, story or not; IfcDatumStoryPlan later decides which ones become
        // datum storeys.
        _levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
            .Select(level => new IfcExportLevel(
                level.Id.Value,
                levelGlobalId(level),
                level.Name,
                RevitLevelElevation.ProjectFeet(level),
                RevitLevelStoryFlag.Read(level) ?? true))
            .ToArray();
    }

    /// <summary>
    /// Linked levels get GlobalIds from their Revit export ids encoded as IFC GUIDs, and added ids
    /// come from IfcFileIdentity.ProjectedGlobalId keyed by storey and role.
    /// </summary>
    internal static RevitIfcDatumLevelProjection ForLinkedDocument(Document link) =>
        new(link,
            level => IfcGuidEncoder.ToIfcGuid(ExportUtils.GetExportId(level.Document, level.Id)),
            IfcFileIdentity.ProjectedGlobalId);

    internal void Project(string path, IReadOnlyDictionary<string, long> exportedIds) =>
        Project(path, _ => (_levels, exportedIds));

    /// <summary>
    /// Rebuilds both identities from the file itself by pairing storey and product GlobalIds with
    /// their Tag text, so no export-time id map is needed.
    /// </summary>
    internal void ProjectByFileIdentity(string path) =>
        Project(path, file => (
            IfcFileIdentity.WithStoryGlobalIds(_levels, file.GetInstances("IfcBuildingStorey", false).Select(Identity)),
            IfcFileIdentity.ElementIdsByGlobalId(file.GetInstances("IfcProduct", true).Select(Identity))));

    private static (string GlobalId, string Name) Identity(IFCAnyHandle item) =>
        (RevitIfcFileProjection.Text(item, "GlobalId"), RevitIfcFileProjection.Text(item, "Tag"));

    private void Project(string path, Func<IFCFile, (IReadOnlyList<IfcExportLevel> Levels, IReadOnlyDictionary<string, long> ElementIdsByGlobalId)> identities)
    {
        // Returns before the file is even opened when every level is a building story, since then
        // there is no datum level to add.
        if (_levels.All(level => level.IsBuildingStory)) return;
        using var file = IFCFile.Create(new IFCFileModelOptions { SchemaName = "IFC4" });
        file.Read(new IFCFileReadOptions { FileName = path });
        var (levels, exportedIds) = identities(file);
        // ToDictionary throws if two storeys share a GlobalId.
        var stories = file.GetInstances("IfcBuildingStorey", false)
            .ToDictionary(item => RevitIfcFileProjection.Text(item, "GlobalId"), StringComparer.Ordinal);
        var containerOf = new Dictionary<string, IFCAnyHandle>(StringComparer.Ordinal);
        // Maps each contained product's GlobalId to its containment relation; if a product appears
        // in several relations, the last one read wins.
        foreach (var relation in file.GetInstances("IfcRelContainedInSpatialStructure", false))
            foreach (var item in RevitIfcFileProjection.Items(relation, "RelatedElements"))
                containerOf[RevitIfcFileProjection.Text(item, "GlobalId")] = relation;
        var storyAggregateOf = new Dictionary<string, IFCAnyHandle>(StringComparer.Ordinal);
        // Only spaces aggregated directly under a storey are indexed; these reach a storey by
        // decomposition rather than by containment.
        foreach (var relation in file.GetInstances("IfcRelAggregates", false)
            .Where(relation => RevitIfcFileProjection.IsType(relation.GetAttribute("RelatingObject").AsInstance(), "IfcBuildingStorey")))
            foreach (var space in RevitIfcFileProjection.Items(relation, "RelatedObjects")
                .Where(item => RevitIfcFileProjection.IsType(item, "IfcSpace")))
                storyAggregateOf[RevitIfcFileProjection.Text(space, "GlobalId")] = relation;
        // Each product carries its Revit level id, which is null when _document has no element for
        // the id, and the GlobalId of the storey that holds it now.
        var products = exportedIds.Select(exported => new IfcExportedProduct(
            exported.Key, 
            _document.GetElement(new ElementId(exported.Value)) is { } element
                ? RevitCreatorSupport.LevelIdOrNull(element.LevelId) : null,
            StoryHolding(containerOf, storyAggregateOf, exported.Key))).ToArray();
        var plan = IfcDatumStoryPlan.Plan(levels, stories.Keys.ToHashSet(StringComparer.Ordinal), products);
        if (plan.DatumStories.Count == 0) return;
        // For a file whose length unit is 0.001 m, this gives MetersPerFoot / 0.001, i.e. 304.8
        // units per foot for the 0.3048 m foot.
        var unitsPerFoot = RevitLengthUnits.MetersPerFoot / RevitIfcFileProjection.MetersPerLengthUnit(file);
        using (var transaction = new IFCTransaction(file)) {
            // Datum storeys are created first so that new relations below can point at their
            // handles.
            var datumHandles = plan.DatumStories.ToDictionary(datum => datum.GlobalId,
                datum => AddDatumStory(file, stories, levels, datum, unitsPerFoot), StringComparer.Ordinal);
            // Read after the storeys are added, with subtypes included, so that product GlobalIds
            // named by moves resolve to handles.
            var productsById = file.GetInstances("IfcProduct", true)
                .ToDictionary(item => RevitIfcFileProjection.Text(item, "GlobalId"), StringComparer.Ordinal);
            // One new relation is made per target storey and kind. Products with no containment
            // relation move by IfcRelAggregates, as aggregated spaces; the rest move by
            // IfcRelContainedInSpatialStructure.
            foreach (var group in plan.Moves.GroupBy(move => (move.ToStory, Parent: !containerOf.ContainsKey(move.Product)))) {
                var items = group.Select(move => productsById[move.Product]).ToArray();
                var (relationType, holderName, memberName) = group.Key.Parent
                    ? ("IfcRelAggregates", "RelatingObject", "RelatedObjects")
                    : ("IfcRelContainedInSpatialStructure", "RelatingStructure", "RelatedElements");
                var relation = RevitIfcFileProjection.Root(file, relationType,
                    _addedGlobalId(group.Key.ToStory, group.Key.Parent ? IfcProjectedRole.Decomposition : IfcProjectedRole.Containment));
                relation.SetAttribute(holderName, datumHandles[group.Key.ToStory]);
                relation.SetAttribute(memberName, items.ToHashSet());
                foreach (var item in items) {
                    var id = RevitIfcFileProjection.Text(item, "GlobalId");
                    // Each item then leaves its old relation: aggregated items look it up in
                    // storyAggregateOf, contained ones in containerOf.
                    Release(group.Key.Parent ? storyAggregateOf[id] : containerOf[id], memberName, item);
                }
            }
            transaction.Commit();
        }
        // Runs only after the commit; the early returns above leave the file at path unchanged.
        RevitIfcFileProjection.ReplaceExport(file, path);
    }

    private IFCAnyHandle AddDatumStory(IFCFile file, IReadOnlyDictionary<string, IFCAnyHandle> stories,
        IReadOnlyList<IfcExportLevel> levels, IfcExportLevel datum, double unitsPerFoot)
    {
        // The first level whose GlobalId exists as a storey in the file anchors the new storey;
        // First throws if no level does.
        var reference = levels.First(level => stories.ContainsKey(level.GlobalId));
        var referenceStory = stories[reference.GlobalId];
        // A datum at 13.5 ft over a reference at 10 ft in a millimetre file gives (13.5 - 10) ×
        // 304.8 = 1066.8.
        var offset = (datum.ElevationFeet - reference.ElevationFeet) * unitsPerFoot;
        var referencePlacement = referenceStory.GetAttribute("ObjectPlacement").AsInstance()!;
        // Z of the reference storey's placement origin; the point needs at least three coordinates
        // for index 2.
        var elevation = Coordinates(referencePlacement.GetAttribute("RelativePlacement").AsInstance()!.GetAttribute("Location").AsInstance()!)[2];
        var placement = file.CreateInstance("IfcLocalPlacement");
        // The new placement shares the reference's parent placement but keeps only the shifted Z,
        // with x and y at zero and no axis directions set.
        placement.SetAttribute("PlacementRelTo", referencePlacement.GetAttribute("PlacementRelTo").AsInstance());
        var axis = file.CreateInstance("IfcAxis2Placement3D");
        var point = file.CreateInstance("IfcCartesianPoint");
        point.SetAttribute("Coordinates", new List<double> { 0, 0, elevation + offset });
        axis.SetAttribute("Location", point);
        placement.SetAttribute("RelativePlacement", axis);
        var story = file.CreateInstance("IfcBuildingStorey");
        story.SetAttribute("GlobalId", datum.GlobalId);
        story.SetAttribute("Name", datum.Name);
        story.SetAttribute("ObjectPlacement", placement);
        story.SetAttribute("CompositionType", IFCData.CreateEnumeration("ELEMENT"));
        // Uses the reference storey's Elevation attribute when it is set, or else its level
        // elevation in file units, and then adds the offset.
        story.SetAttribute("Elevation", (referenceStory.GetAttribute("Elevation") is var value && value.HasValue
            ? value.AsDouble() : reference.ElevationFeet * unitsPerFoot) + offset);
        // The new storey joins the IfcRelAggregates that already holds the reference storey;
        // Single throws unless exactly one such relation exists.
        var relation = file.GetInstances("IfcRelAggregates", false).Single(relation =>
            RevitIfcFileProjection.Items(relation, "RelatedObjects").Any(item => item.Id == referenceStory.Id));
        relation.SetAttribute("RelatedObjects", RevitIfcFileProjection.Items(relation, "RelatedObjects")
            .Append(story).ToHashSet());
        var properties = new HashSet<IFCAnyHandle>
        {
            RevitIfcFileProjection.Property(file, "IsBuildingStory", IFCData.CreateBooleanOfType(false, "IfcBoolean"))
        };
        if (_uids.TryGetValue(datum.Id, out var uid))
            properties.Add(RevitIfcFileProjection.TextProperty(file, "Uid", uid));
        // The property set and its property get separate GlobalIds, both keyed by the datum
        // GlobalId and told apart by role.
        RevitIfcFileProjection.AddPropertySet(file, story, "FennoRa_Element", properties,
            _addedGlobalId(datum.GlobalId, IfcProjectedRole.LevelStampPropertySet),
            _addedGlobalId(datum.GlobalId, IfcProjectedRole.LevelStampProperty));
        return story;
    }

    private static string? StoryHolding(IReadOnlyDictionary<string, IFCAnyHandle> containerOf,
        IReadOnlyDictionary<string, IFCAnyHandle> storyAggregateOf, string product)
    {
        // A containment relation decides alone: if its holder is not a storey, the result is null
        // and aggregation is not checked.
        if (containerOf.TryGetValue(product, out var container)) {
            var holder = container.GetAttribute("RelatingStructure").AsInstance();
            return holder is not null && RevitIfcFileProjection.IsType(holder, "IfcBuildingStorey")
                ? RevitIfcFileProjection.Text(holder, "GlobalId") : null;
        }
        // storyAggregateOf holds only storey-owned aggregates, so RelatingObject here is the
        // storey.
        return storyAggregateOf.TryGetValue(product, out var aggregate)
            ? RevitIfcFileProjection.Text(aggregate.GetAttribute("RelatingObject").AsInstance(), "GlobalId") : null;
    }

    private static void Release(IFCAnyHandle relation, string related, IFCAnyHandle product)
    {
        // Items are matched by handle Id. The relation is deleted once empty, since IFC requires
        // these member sets to hold at least one item.
        var remaining = RevitIfcFileProjection.Items(relation, related).Where(item => item.Id != product.Id).ToHashSet();
        if (remaining.Count == 0) relation.Delete();
        else relation.SetAttribute(related, remaining);
    }

    /// <summary>
    /// Returns the coordinate values in order, e.g. [x, y, z] for a 3D point.
    /// </summary>
    private static double[] Coordinates(IFCAnyHandle point) =>
        point.GetAttribute("Coordinates").AsAggregate().OfType<IFCData>().Select(value => value.AsDouble()).ToArray();
}
