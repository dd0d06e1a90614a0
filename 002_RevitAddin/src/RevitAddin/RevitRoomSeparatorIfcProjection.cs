/*
 * Collects the document's room separation lines once, at construction, and sorts each one as
 * unprojected, unstatable or measured. An inventory, level or identity conflict throws and stops
 * the whole projection. Project then reopens an exported IFC4 file and checks its 3D context and
 * each target story's placement chain against the document's shared position. For each measured
 * separator it appends one IfcVirtualElement with a curve body, contained in its story. The
 * re-keyed identity map is computed before any edit, and the file is replaced only after the
 * transaction commits.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Level = Autodesk.Revit.DB.Level;

namespace RevitAddin;

/// <summary>
/// Adds measured room separator products to a stock IFC export after checking
/// them against the accepted inventory and the exported placement frames. Any
/// mismatch refuses the projection for review.
/// </summary>
internal sealed class RevitRoomSeparatorIfcProjection
{
    /// <summary>
    /// Measured separators, built only in the constructor and consumed by Project in collection
    /// order.
    /// </summary>
    private readonly List<Separator> _separators = [];
    /// <summary>
    /// Element ids left out of the IFC; Project passes them to the identity re-keying so they are
    /// accounted for rather than treated as lost.
    /// </summary>
    private readonly List<long> _unprojected = [];
    /// <summary>
    /// Unstatable curves that were tolerated because the accepted inventory did not hold them; they
    /// surface through Failures instead of an exception.
    /// </summary>
    private readonly List<UnstatableSeparator> _unstatable = [];
    /// <summary>
    /// Stays null when the document has no separators; Project only dereferences it after finding
    /// at least one measured separator.
    /// </summary>
    private readonly ProjectPosition? _shared;

    /// <summary>
    /// Yields at most one failure, and only when the rules turn the collected unstatable curves
    /// into one.
    /// </summary>
    internal IReadOnlyList<IfcExportFailure> Failures =>
        RoomSeparatorProjectionRules.UnstatableCurveFailure(_unstatable) is { } failure
            ? [failure]
            : [];

    /// <summary>
    /// Matches model curves by a fixed numeric category id rather than by the collector filter used
    /// in the constructor.
    /// </summary>
    internal static bool IsSeparator(Element element) =>
        element is ModelCurve && element.Category?.Id.Value == -2000066L;

    /// <summary>
    /// Does all native measurement up front, so a refusal here aborts before any IFC file is
    /// opened.
    /// </summary>
    internal RevitRoomSeparatorIfcProjection(
        Document document,
        ElementId? exportPhaseId)
    {
        ModelCurve[] curves = new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_RoomSeparationLines)
            .WhereElementIsNotElementType()
            .Cast<ModelCurve>()
            .ToArray();
        // With no curves, every list stays empty and _shared stays null, which Project handles
        // through its empty-separator path.
        if (curves.Length == 0)
            return;

        // The shared position at the internal origin is what the exported site placement must
        // later match.
        _shared = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        AcceptedCheckpoint? accepted = AcceptedCheckpointStorage.Read(document);
        ModelSnapshot? acceptedSnapshot = accepted?.Snapshot;
        // Keyed by native UniqueId with ordinal comparison; ToDictionary throws if the accepted
        // inventory repeats a UniqueId. A missing checkpoint yields an empty map, so every curve
        // counts as not accepted.
        Dictionary<string, NativeCheckpointEntry> acceptedInventory =
            accepted?.Inventory.ToDictionary(entry => entry.NativeUniqueId, StringComparer.Ordinal)
            ?? new Dictionary<string, NativeCheckpointEntry>(StringComparer.Ordinal);
        // Shared across all Measure calls so a GlobalId collision between two native curves is
        // caught before export.
        HashSet<string> identities = new(StringComparer.Ordinal);
        foreach (ModelCurve curve in curves)
        {
            bool stands = RevitCreatorSupport.StandsIn(curve, exportPhaseId);
            // Scope depends on phase standing, non-primary design option membership and curve
            // shape; any scope not handled below falls through to measurement.
            switch (RoomSeparatorProjectionRules.Scope(stands,
                curve.DesignOption is { IsPrimary: false },
                RevitRoomSeparatorCurveIfc.ShapeOf(curve.GeometryCurve)))
            {
                case SeparatorProjectionScope.Unprojected:
                    _unprojected.Add(curve.Id.Value);
                    continue;
                case SeparatorProjectionScope.Unstatable:
                    // An unstatable curve refuses outright only when the rules say so, given
                    // whether the accepted inventory already lists it.
                    string? unstatableRefusal =
                        RoomSeparatorProjectionRules.AcceptedUnstatableRefusal(curve.Id.Value,
                            RevitRoomSeparatorCurveIfc.KindOf(curve.GeometryCurve),
                            acceptedInventory.ContainsKey(curve.UniqueId));
                    if (unstatableRefusal is not null)
                        throw Refuse(unstatableRefusal);
                    // Tolerated unstatable curves are both excluded from projection and reported,
                    // so they appear in the id map and in Failures.
                    _unprojected.Add(curve.Id.Value);
                    _unstatable.Add(new UnstatableSeparator(curve.Id.Value,
                        RevitRoomSeparatorCurveIfc.KindOf(curve.GeometryCurve)));
                    continue;
            }

            _separators.Add(Measure(document, curve, acceptedSnapshot, acceptedInventory,
                identities));
        }
    }

    /// <summary>
    /// Turns one curve into a Separator, refusing when its geometry, recorded level, IFC identity
    /// or accepted stamps disagree.
    /// </summary>
    private static Separator Measure(
        Document document,
        ModelCurve curve,
        ModelSnapshot? acceptedSnapshot,
        Dictionary<string, NativeCheckpointEntry> accepted,
        HashSet<string> identities)
    {
        RevitRoomSeparatorCurveIfc? curveIfc =
            RevitRoomSeparatorCurveIfc.Of(curve.GeometryCurve)
            ?? throw Refuse(
                $"Separator {curve.Id.Value} has no readable curve.");
        Level? level = RevitRoomSeparatorCreator.RecordedLevel(document, curve);
        // Elevation is in project feet and is the reference every height pair of the curve is
        // checked against.
        double? elevation = level is null
            ? null
            : RevitLevelElevation.ProjectFeet(level);
        // Each bottom and top pair must be consistent with the recorded level, or the rules return
        // a refusal naming the curve.
        foreach ((double bottom, double top) in curveIfc.HeightPairsFeet(curve.GeometryCurve))
        {
            string? refusal = RoomSeparatorProjectionRules.RecordedLevelRefusal(
                curve.Id.Value, elevation, bottom, top);
            if (refusal is not null)
                throw Refuse(refusal);
        }
        string globalId = RevitIfcExporter.GlobalIdFor(curve);
        // HashSet.Add returns false on a repeat, so the second curve with the same GlobalId
        // refuses.
        if (!identities.Add(globalId))
            throw Refuse(
                "Two native separators claim the same IFC identity.");
        // Leaves acceptedEntry null when the curve is not in the accepted inventory.
        accepted.TryGetValue(curve.UniqueId, out NativeCheckpointEntry? acceptedEntry);
        string? identityRefusal = RoomSeparatorProjectionRules.IdentityRefusal(
            curve.Id.Value, globalId, acceptedSnapshot, acceptedEntry,
            FennoRaElementIdentity.Read(curve),
            RevitElementIdentityStamp.ReadSourceName(curve),
            RevitElementIdentityStamp.ReadUid(curve));
        if (identityRefusal is not null)
            throw Refuse(identityRefusal);
        // The name prefers the accepted source name over the native curve name. The story identity
        // comes from the recorded level's own export GlobalId.
        return new Separator(curve.Id.Value, globalId, acceptedEntry?.SourceName ?? curve.Name,
            acceptedEntry?.SourceName, acceptedEntry?.DesignUid,
            RevitIfcExporter.GlobalIdFor(level!), elevation!.Value, curveIfc);
    }

    internal IReadOnlyDictionary<string, long> Project(
        string path,
        IReadOnlyDictionary<string, long> exportedIds)
    {
        // Even with nothing to add, the exported ids are still re-keyed so unprojected separators
        // are reconciled without touching the file.
        if (_separators.Count == 0)
            return IfcExportedIdentityMap.Rekey(
                exportedIds, [], Refuse, _unprojected);

        IFCFileModelOptions options = new() { SchemaName = "IFC4" };
        using IFCFile file = IFCFile.Create(options);
        file.Read(new IFCFileReadOptions { FileName = path });
        // Keyed by GlobalId; ToDictionary throws if the stock export repeats one.
        Dictionary<string, IFCAnyHandle> products = file
            .GetInstances("IfcProduct", true)
            .ToDictionary(
                item => RevitIfcFileProjection.Text(item, "GlobalId"),
                StringComparer.Ordinal);
        Dictionary<string, IFCAnyHandle> storeys = file
            .GetInstances("IfcBuildingStorey", false)
            .ToDictionary(
                item => RevitIfcFileProjection.Text(item, "GlobalId"),
                StringComparer.Ordinal);
        // Converts feet to file length units; for a millimetre file, 0.3048 / 0.001 gives 304.8
        // units per foot.
        double unitsPerFoot = RevitLengthUnits.MetersPerFoot
            / RevitIfcFileProjection.MetersPerLengthUnit(file);
        // Single throws unless the file has exactly one 3D geometric context, which all new bodies
        // share.
        IFCAnyHandle context = file.GetInstances(
                "IfcGeometricRepresentationContext", false)
            .Single(item => item.GetAttribute("CoordinateSpaceDimension").AsInteger() == 3);
        // The world frame must sit at the origin with default or unrotated axes, so no unmeasured
        // transform applies.
        RequireAxes(context.GetAttribute("WorldCoordinateSystem").AsInstance(), XYZ.Zero);
        // Re-keyed before the transaction, so an identity conflict refuses while the file is still
        // unmodified.
        IReadOnlyDictionary<string, long> projected =
            IfcExportedIdentityMap.Rekey(exportedIds,
                [.. _separators.Select(separator =>
                    new IfcProjectedIdentity(separator.Id, separator.GlobalId))],
                Refuse,
                _unprojected);

        using (IFCTransaction transaction = new(file))
        {
            foreach (Separator separator in _separators)
            {
                // A new product may not reuse a GlobalId that the stock export already owns.
                if (products.ContainsKey(separator.GlobalId))
                    throw Refuse(
                        "A stock IFC product already claims a projected separator identity.");
                if (!storeys.TryGetValue(separator.StoryGlobalId, out IFCAnyHandle? story))
                    throw Refuse(
                        $"Separator '{separator.Name}' has no exported story with its exact native identity.");
                IFCAnyHandle item = AddProduct(file, context, story, separator,
                    unitsPerFoot, _shared!);
                // Identity properties are written only when the accepted inventory supplied a
                // source name.
                if (separator.SourceName is not null)
                    RevitIfcFileProjection.AddElementIdentity(
                        file, item, separator.SourceName, separator.Uid);
            }
            transaction.Commit();
        }
        // The export on disk is replaced only after every separator was added and committed.
        RevitIfcFileProjection.ReplaceExport(file, path);
        return projected;
    }

    /// <summary>
    /// Builds the placement, curve body, product and containment for one separator under its story.
    /// </summary>
    private static IFCAnyHandle AddProduct(
        IFCFile file,
        IFCAnyHandle context,
        IFCAnyHandle story,
        Separator separator,
        double unitsPerFoot,
        ProjectPosition shared)
    {
        IFCAnyHandle parentPlacement = story.GetAttribute("ObjectPlacement").AsInstance();
        // The story's composed placement must equal its level elevation in file units; for
        // example, 10 ft in a millimetre file gives (0, 0, 3048). The product placement then adds
        // a zero offset.
        RequirePlacement(parentPlacement,
            new XYZ(0, 0, separator.ElevationFeet * unitsPerFoot), shared, unitsPerFoot);
        IFCAnyHandle placement = file.CreateInstance("IfcLocalPlacement");
        placement.SetAttribute("PlacementRelTo", parentPlacement);
        IFCAnyHandle axis = file.CreateInstance("IfcAxis2Placement3D");
        axis.SetAttribute("Location", Point(file, XYZ.Zero));
        placement.SetAttribute("RelativePlacement", axis);

        IFCAnyHandle representation = file.CreateInstance("IfcShapeRepresentation");
        representation.SetAttribute("ContextOfItems", context);
        representation.SetAttribute("RepresentationIdentifier", "Body");
        representation.SetAttribute("RepresentationType", "Curve3D");
        representation.SetAttribute("Items", new HashSet<IFCAnyHandle>
        {
            separator.Curve.Item(file, separator.ElevationFeet, unitsPerFoot),
        });
        IFCAnyHandle shape = file.CreateInstance("IfcProductDefinitionShape");
        shape.SetAttribute("Representations", new List<IFCAnyHandle> { representation });

        IFCAnyHandle product = Root(file, "IfcVirtualElement", separator.GlobalId);
        product.SetAttribute("Name", separator.Name);
        product.SetAttribute("ObjectPlacement", placement);
        product.SetAttribute("Representation", shape);
        // Each containment relation gets a fresh random GUID, so repeated exports do not reproduce
        // it.
        IFCAnyHandle containment = Root(file,
            "IfcRelContainedInSpatialStructure",
            IfcGuidEncoder.ToIfcGuid(Guid.NewGuid()));
        containment.SetAttribute("RelatingStructure", story);
        containment.SetAttribute("RelatedElements", new HashSet<IFCAnyHandle> { product });
        return product;
    }

    private static IFCAnyHandle Root(IFCFile file, string type, string guid)
    {
        IFCAnyHandle handle = file.CreateInstance(type);
        handle.SetAttribute("GlobalId", guid);
        return handle;
    }

    private static IFCAnyHandle Point(IFCFile file, XYZ point)
    {
        IFCAnyHandle handle = file.CreateInstance("IfcCartesianPoint");
        handle.SetAttribute("Coordinates", new List<double> { point.X, point.Y, point.Z });
        return handle;
    }

    /// <summary>
    /// Reads a three-number aggregate as XYZ and refuses any other length.
    /// </summary>
    private static XYZ Vector(IFCAnyHandle handle, string attribute)
    {
        double[] values = handle.GetAttribute(attribute).AsAggregate()
            .OfType<IFCData>().Select(value => value.AsDouble()).ToArray();
        if (values.Length != 3)
            throw Refuse(
                "The exported coordinate frame is not three-dimensional.");
        return new XYZ(values[0], values[1], values[2]);
    }

    /// <summary>
    /// Refuses unless the frame is an IfcAxis2Placement3D located at origin whose present Axis and
    /// RefDirection equal Z and X.
    /// </summary>
    private static void RequireAxes(IFCAnyHandle axis, XYZ origin)
    {
        if (!RevitIfcFileProjection.IsType(axis, "IfcAxis2Placement3D")
            || !Vector(axis.GetAttribute("Location").AsInstance(), "Coordinates")
                .IsAlmostEqualTo(origin))
            throw Refuse(
                "The exported placement origin does not match the measured native frame.");
        foreach ((string name, XYZ expected) in new[]
        {
            ("Axis", XYZ.BasisZ),
            ("RefDirection", XYZ.BasisX),
        })
        {
            IFCData value = axis.GetAttribute(name);
            // Absent directions are accepted and take the IFC defaults, which already equal the
            // expected axes.
            if (value.HasValue && !Vector(value.AsInstance(), "DirectionRatios")
                    .IsAlmostEqualTo(expected))
                throw Refuse(
                    "The exported placement has an unqualified rotation.");
        }
    }

    /// <summary>
    /// Walks PlacementRelTo upward from the story, summing each relative location, and refuses
    /// rotations, non-local placements and cycles.
    /// </summary>
    private static void RequirePlacement(
        IFCAnyHandle handle,
        XYZ origin,
        ProjectPosition shared,
        double unitsPerFoot)
    {
        HashSet<int> seen = [];
        XYZ total = XYZ.Zero;
        for (; ; )
        {
            // The seen set stops a placement chain that loops back on itself.
            if (!RevitIfcFileProjection.IsType(handle, "IfcLocalPlacement")
                || !seen.Add(handle.Id))
                throw Refuse(
                    "The exported placement chain is invalid.");
            IFCAnyHandle axis = handle.GetAttribute("RelativePlacement").AsInstance();
            IFCData parent = handle.GetAttribute("PlacementRelTo");
            // The root placement is the site; it is checked against shared coordinates and its
            // location is not added to the total.
            if (!parent.HasValue)
            {
                RequireSite(axis, shared, unitsPerFoot);
                break;
            }
            XYZ point = Vector(axis.GetAttribute("Location").AsInstance(), "Coordinates");
            // Passing the point as its own expected origin leaves only the type and rotation
            // checks active here.
            RequireAxes(axis, point);
            total += point;
            handle = parent.AsInstance();
        }
        // Example: site, then building at (0,0,0), then story at (0,0,3048) sums to 3048, matching
        // a 10 ft level in millimetres.
        if (!total.IsAlmostEqualTo(origin))
            throw Refuse(
                "The composed exported placement differs from the measured native story origin.");
    }

    private static void RequireSite(IFCAnyHandle axis, ProjectPosition shared, double unitsPerFoot)
    {
        if (!RevitIfcPlacement.SiteMatches(axis, shared, unitsPerFoot))
            throw Refuse(
                "The exported site placement differs from the document's measured shared coordinates.");
    }

    /// <summary>
    /// Every refusal is the same exception type with a common prefix.
    /// </summary>
    private static InvalidOperationException Refuse(string reason) => new(
        $"Room separator IFC projection requires review: {reason}");

    /// <summary>
    /// StoryGlobalId links the separator to its exported IfcBuildingStorey. ElevationFeet is the
    /// recorded level's project elevation.
    /// </summary>
    private sealed record Separator(
        long Id,
        string GlobalId,
        string Name,
        string? SourceName,
        string? Uid,
        string StoryGlobalId,
        double ElevationFeet,
        RevitRoomSeparatorCurveIfc Curve);
}
