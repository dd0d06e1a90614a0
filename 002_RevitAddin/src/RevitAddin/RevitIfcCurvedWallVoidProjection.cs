/*
 * Builds, at construction, a table of native wall cutouts for windows and doors that the stored
 * accepted checkpoint marks owned and supported and that sit in owned walls whose location curve
 * is an arc. Each cutout is keyed by the IFC GlobalId that the checkpoint snapshot assigns to the
 * insert. Project then finds each insert's single filling relation in the exported IFC file and
 * checks its opening. It replaces that opening's representation with a swept solid built from the
 * native cut in the opening's local frame. Any mismatch throws InvalidOperationException, so the
 * constructor must run on the document that produced both the file and exportedIds.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using AuthIdentity = RevitAddin.Core.ElementBindingIdentity;

namespace RevitAddin;

/// <summary>
/// Collects the exact native cuts of owned windows and doors hosted by owned curved walls, then
/// projects those cuts onto their openings in the exported IFC file. Inserts in non-arc walls and
/// unowned inserts are left untouched.
/// </summary>
internal sealed class RevitIfcCurvedWallVoidProjection
{
    /// <summary>
    /// Project position at the internal origin, later passed to ProductToInternal to relate IFC
    /// placements to internal coordinates.
    /// </summary>
    private readonly ProjectPosition _shared;
    /// <summary>
    /// Ordinal keys are insert GlobalIds; Add throws on a duplicate, so two inserts resolving to
    /// one accepted identity fail construction.
    /// </summary>
    private readonly Dictionary<string, NativeCut> _cuts = new(StringComparer.Ordinal);

    internal RevitIfcCurvedWallVoidProjection(
        Document document,
        IReadOnlyDictionary<string, long> exportedIds)
    {
        // Read before the checkpoint test, so Project has a position even when no cuts are
        // collected.
        _shared = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        var checkpoint = AcceptedCheckpointStorage.Read(document);
        // Without a checkpoint _cuts stays empty and HasCuts is false.
        if (checkpoint is null)
            return;
        var snapshot = checkpoint.Snapshot;
        // ToDictionary throws if two owned, supported entries share a NativeUniqueId.
        var owned = checkpoint.Inventory
            .Where(entry => entry.Owned && entry.Supported)
            .ToDictionary(entry => entry.NativeUniqueId, StringComparer.Ordinal);
        // Inverts the map to element id → GlobalIds, so Identity can detect an element exported
        // under more than one GlobalId.
        var exported = exportedIds
            .ToLookup(pair => pair.Value, pair => pair.Key);
        // Per host wall element id, caches the Band result so a wall hosting several inserts is
        // measured once.
        var sweeps = new Dictionary<long, (double Start, double Depth)>();
        foreach (var entry in owned.Values)
        {
            // Skips missing or non-family-instance elements, those not hosted by a wall, hosts
            // whose curve is not an arc, categories other than windows and doors, and hosts that
            // are not themselves owned and supported.
            if (document.GetElement(entry.NativeUniqueId) is not FamilyInstance instance
                || instance.Host is not Wall host
                || host.Location is not LocationCurve { Curve: Arc }
                || instance.Category?.Id.Value is not
                    ((long)BuiltInCategory.OST_Windows or (long)BuiltInCategory.OST_Doors)
                || !owned.ContainsKey(host.UniqueId))
            {
                continue;
            }

            // Both identities are resolved before the cut is read, so an identity mismatch throws
            // first.
            var instanceId = Identity(instance, entry, snapshot, exported);
            var hostId = Identity(host, owned[host.UniqueId], snapshot, exported);
            var cut = ExporterIFCUtils.GetInstanceCutoutFromWall(
                document,
                host,
                instance,
                out var direction);
            // An unreadable cut throws instead of being skipped, because every qualifying owned
            // insert must be projected.
            if (cut is null || direction is null || direction.IsZeroLength() || !cut.HasPlane())
                throw Refuse("An owned curved-wall insert has no readable native cut.");
            if (!sweeps.TryGetValue(host.Id.Value, out var calculated))
            {
                calculated = RevitCurvedWallNativeCut.Band(host);
                sweeps.Add(host.Id.Value, calculated);
            }

            (double Start, double Depth) sweep = RevitCurvedWallNativeCut.Sweep(
                host,
                instance,
                cut,
                direction,
                calculated);
            _cuts.Add(instanceId, new NativeCut(
                hostId,
                cut,
                direction,
                sweep.Start,
                sweep.Depth));
        }
    }

    internal bool HasCuts => _cuts.Count > 0;

    internal void Project(IFCFile file)
    {
        // Divides the metres in one internal length unit by the metres in one file unit; with a
        // foot (0.3048 m) and a millimetre file (0.001 m) this gives 304.8.
        var metersPerLengthUnit =
            RevitLengthUnits.ToMeters(1.0) / RevitIfcFileProjection.MetersPerLengthUnit(file);
        // Single throws when the file has no 3D context or more than one.
        var context = file
            .GetInstances("IfcGeometricRepresentationContext", false)
            .Single(item => item.GetAttribute("CoordinateSpaceDimension").AsInteger() == 3);
        // An identity world frame lets opening placements map to internal coordinates without an
        // extra context transform.
        if (!RevitIfcPlacement.Frame(context.GetAttribute("WorldCoordinateSystem").AsInstance())
            .IsIdentity)
        {
            throw Refuse("The IFC world context is not the qualified native frame.");
        }
        // Materialised once because two lookups are built from it.
        var fillings = file.GetInstances("IfcRelFillsElement", false).ToArray();
        var fillsById = fillings.ToLookup(
            relation => Text(relation.GetAttribute("RelatedBuildingElement")
                .AsInstance(), "GlobalId"));
        var voidsByOpeningStep = file.GetInstances("IfcRelVoidsElement", false)
            .ToLookup(relation => relation.GetAttribute("RelatedOpeningElement")
                .AsInstance().StepId);
        var fillsByOpeningStep = fillings.ToLookup(
            relation => relation.GetAttribute("RelatingOpeningElement")
                .AsInstance().StepId);
        var productsById = file.GetInstances("IfcElement", true)
            .ToLookup(product => Text(product, "GlobalId"));
        // STEP ids of openings already rewritten; a second insert claiming the same opening makes
        // Add return false and triggers the refusal.
        var applied = new HashSet<int>();
        foreach (var (instanceId, cut) in _cuts)
        {
            var fillingsForInstance = fillsById[instanceId].ToArray();
            if (productsById[instanceId].Count() != 1
                || productsById[cut.HostId].Count() != 1
                || fillingsForInstance.Length != 1)
            {
                throw Refuse("An owned curved-wall insert or host has no unique exported product and filling.");
            }

            var instance = fillingsForInstance[0].GetAttribute("RelatedBuildingElement")
                .AsInstance();
            var opening = fillingsForInstance[0].GetAttribute("RelatingOpeningElement")
                .AsInstance();
            var voidsForOpening = voidsByOpeningStep[opening.StepId].ToArray();
            // The filling element must be a window or door, and the opening must be an
            // IfcOpeningElement. It must be filled once, not yet rewritten, and voided once, by
            // the product whose GlobalId is the recorded host.
            if ((!RevitIfcFileProjection.IsType(instance, "IfcWindow")
                    && !RevitIfcFileProjection.IsType(instance, "IfcDoor"))
                || !RevitIfcFileProjection.IsType(opening, "IfcOpeningElement")
                || fillsByOpeningStep[opening.StepId].Count() != 1
                || !applied.Add(opening.StepId)
                || voidsForOpening.Length != 1
                || Text(voidsForOpening[0].GetAttribute("RelatingBuildingElement")
                    .AsInstance(), "GlobalId") != cut.HostId)
            {
                throw Refuse("An owned curved-wall void has a conflicting filling or native host.");
            }

            // The inverse maps internal coordinates into the opening's local frame, where the new
            // solid's coordinates are expressed.
            var opening_to_internal = RevitIfcPlacement.ProductToInternal(
                opening,
                _shared,
                metersPerLengthUnit).Inverse;
            var solid = RevitIfcNativeCutGeometry.Create(
                file, cut.Profile, cut.Direction, cut.Start, cut.Depth,
                opening_to_internal, metersPerLengthUnit);
            // A Body, SweptSolid representation in the 3D context, holding only the new solid.
            var representation = file.CreateInstance("IfcShapeRepresentation");
            representation.SetAttribute("ContextOfItems", context);
            representation.SetAttribute("RepresentationIdentifier", "Body");
            representation.SetAttribute("RepresentationType", "SweptSolid");
            representation.SetAttribute(
                "Items",
                new HashSet<IFCAnyHandle> { solid });
            var shape = file.CreateInstance("IfcProductDefinitionShape");
            shape.SetAttribute("Representations", new List<IFCAnyHandle> { representation });
            // Overwrites whatever representation the exporter gave the opening.
            opening.SetAttribute("Representation", shape);
        }
    }

    private static string Text(IFCAnyHandle handle, string attribute)
        => RevitIfcFileProjection.Text(handle, attribute);

    /// <summary>
    /// Every refusal shares this prefix, so callers see one message family.
    /// </summary>
    private static InvalidOperationException Refuse(string reason) =>
        new($"Curved-wall IFC void projection requires review: {reason}");

    /// <summary>
    /// Derives the accepted GlobalId from the snapshot and the entry's SourceName. It requires the
    /// element to be exported under exactly that one GlobalId and to carry the same value from
    /// FennoRaElementIdentity.Read.
    /// </summary>
    private static string Identity(
        Element element,
        NativeCheckpointEntry entry,
        RevitAddin.Core.Wire.ModelSnapshot snapshot,
        ILookup<long, string> exported)
    {
        var accepted = AuthIdentity
            .ForSnapshot(snapshot, entry.SourceName).IfcGlobalId;
        if (exported[element.Id.Value].Count() != 1
            || exported[element.Id.Value].Single() != accepted
            || FennoRaElementIdentity.Read(element) != accepted)
        {
            throw Refuse("An owned curved-wall insert or host has no unique accepted export identity.");
        }

        return accepted;
    }

    /// <summary>
    /// Host GlobalId plus the native cut loop, cut direction and the start and depth computed by
    /// Sweep.
    /// </summary>
    private sealed record NativeCut(
        string HostId,
        CurveLoop Profile,
        XYZ Direction,
        double Start,
        double Depth);
}
