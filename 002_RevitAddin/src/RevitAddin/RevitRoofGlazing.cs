/*
 * Manages native Revit sloped-glazing roof types and the curtain-grid children of footprint roofs
 * built from a shared glazing request. Resolve and ResolveSketchType find a roof type that already
 * holds a request, or duplicate one and write its grid rules, join condition and mullion slots,
 * memoizing the result per document until Reset. SettleCommittedRoof runs in its own transaction
 * after the roof exists: it regenerates, aligns each curtain grid, optionally replaces the grid
 * lines with explicit per-face anchors through ApplyGrid, and then verifies the result by reading
 * the type back and comparing grid stations and physical volumes. A static two-way index between
 * roof ids and their child element ids lets ChangedParents map edited grid lines, panels,
 * mullions, types or materials back to owning roofs, and it is emptied whenever a different
 * document is seen.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using RevitAddin.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using ArgumentException = System.ArgumentException;
using InvalidOperationException = System.InvalidOperationException;

namespace RevitAddin;

/// <summary>The one native roof type and exact native children authored from a shared request.</summary>
internal static class RevitRoofGlazing
{
    /// <summary>
    /// Document that the two child indexes below describe; EnsureChildrenDocument empties both maps
    /// whenever a call names a different or no longer valid document.
    /// </summary>
    private static Document? _childrenDocument;
    /// <summary>
    /// Roof id to the ids of its grid lines, panels, mullions, their element types and those types'
    /// structural materials, as collected by IndexChildren.
    /// </summary>
    private static readonly Dictionary<long, HashSet<long>> ChildIdsByRoof = [];
    /// <summary>
    /// Inverse of ChildIdsByRoof: child id to every roof that lists it, so a shared type or
    /// material maps to all roofs using it. RemoveChildren drops a set once it becomes empty.
    /// </summary>
    private static readonly Dictionary<long, HashSet<long>> RoofsByChild = [];
    /// <summary>
    /// Document the memos below belong to; Resolve calls Reset when a different document object
    /// arrives.
    /// </summary>
    private static Document? _document;
    /// <summary>
    /// Lazily read mullion type records; ResolveMullion appends each duplicated type so later
    /// requests in the same document can find it.
    /// </summary>
    private static List<MullionTypeRecord>? _mullionTypes;
    /// <summary>
    /// Last type returned by ResolveSketchType, reused only while valid, in the same document and
    /// still an empty sketch.
    /// </summary>
    private static RoofType? _sketchType;
    /// <summary>
    /// Resolved roof types keyed by the request's variant name.
    /// </summary>
    private static readonly Dictionary<string, RoofType> Resolved = [];
    /// <summary>
    /// Ids of roof types duplicated by Resolve since the last Reset; Settle checks the panel type
    /// only for roofs whose type is in this set.
    /// </summary>
    private static readonly HashSet<long> Created = [];
    /// <summary>
    /// Every BuiltInParameter value from the first U-grid mullion slot to the second V-grid mullion
    /// slot inclusive, built by counting through the enum, so it depends on those slot values being
    /// consecutive. Resolve, Holds, Read and the sketch code treat these slots as one group.
    /// </summary>
    internal static readonly BuiltInParameter[] MullionSlots = [.. Enumerable.Range(
        (int)BuiltInParameter.ROOF_SLOPED_GLAZING_UGRID_MULLION_1,
        (int)BuiltInParameter.ROOF_SLOPED_GLAZING_VGRID_MULLION_2 -
            (int)BuiltInParameter.ROOF_SLOPED_GLAZING_UGRID_MULLION_1 + 1).Select(value => (BuiltInParameter)value)];

    /// <summary>
    /// Rebuilds this roof's entries in both indexes from its current curtain grids. A roof whose
    /// type is not glazing still gets an entry, but an empty one, which also clears any children it
    /// had before.
    /// </summary>
    internal static void IndexChildren(FootPrintRoof roof)
    {
        // Switching documents empties both maps first, so ids from another document never mix with
        // this one.
        EnsureChildrenDocument(roof.Document);
        // Dropping the old entry before re-adding keeps RoofsByChild from pointing at children the
        // roof no longer has.
        RemoveChildren(roof.Id.Value);
        var ids = new HashSet<long>();
        if (IsGlazing(roof.RoofType))
            foreach (CurtainGrid grid in roof.CurtainGrids)
                foreach (ElementId id in grid.GetUGridLineIds().Concat(grid.GetVGridLineIds())
                    .Concat(grid.GetPanelIds()).Concat(grid.GetMullionIds()))
                {
                    ids.Add(id.Value);
                    // The child's element type is indexed too, so an edit to a shared panel or
                    // mullion type reaches every roof that uses it.
                    ElementId? typeId = roof.Document.GetElement(id)?.GetTypeId();
                    // ids.Add returning false means this type was already seen for an earlier
                    // child, so its material lookup runs once per type; a type without a set
                    // structural material adds nothing more.
                    if (typeId is not null && typeId != ElementId.InvalidElementId && ids.Add(typeId.Value) &&
                        roof.Document.GetElement(typeId)?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM) is
                            { } materialParameter && materialParameter.AsElementId() is { } materialId &&
                        materialId != ElementId.InvalidElementId)
                        ids.Add(materialId.Value);
                }

        // The set is stored even when empty, which marks the roof as indexed for ChangedParents
        // and RemoveChildren.
        ChildIdsByRoof[roof.Id.Value] = ids;
        foreach (long id in ids)
        {
            // Creates the reverse set on first use; one child id can belong to several roofs, for
            // example a panel type shared by two roofs.
            if (!RoofsByChild.TryGetValue(id, out HashSet<long>? roofs)) RoofsByChild[id] = roofs = [];
            roofs.Add(roof.Id.Value);
        }
    }

    /// <summary>
    /// Undoes one roof's entries in both directions; a roof that was never indexed is left alone.
    /// </summary>
    private static void RemoveChildren(long roofId)
    {
        if (!ChildIdsByRoof.Remove(roofId, out HashSet<long>? ids)) return;
        foreach (long id in ids)
        {
            RoofsByChild[id].Remove(roofId);
            // Empty reverse sets are removed so that ContainsKey in ChangedParents means some roof
            // still owns the id.
            if (RoofsByChild[id].Count == 0) RoofsByChild.Remove(id);
        }
    }

    /// <summary>
    /// Ids from a document other than the indexed one are ignored, because the maps only hold ids
    /// of _childrenDocument.
    /// </summary>
    internal static void ForgetDeletedRoofs(Document document, IEnumerable<long> deleted)
    {
        if (_childrenDocument?.IsValidObject != true || !_childrenDocument.Equals(document)) return;
        foreach (long id in deleted) RemoveChildren(id);
    }

    /// <summary>
    /// Maps changed element ids to the ids of roofs that should be refreshed, keeping only roofs
    /// the ledger has an identity for. Duplicate changed ids are collapsed before any lookup.
    /// </summary>
    internal static IReadOnlyList<long> ChangedParents(
        Document document, BindingLedger ledger, IEnumerable<long> changed)
    {
        EnsureChildrenDocument(document);
        long[] changedIds = [.. changed.Distinct()];
        var roofs = new HashSet<long>();
        foreach (long id in changedIds)
        {
            // Known children, including shared types and materials, map back to their roofs
            // through the reverse index.
            if (RoofsByChild.TryGetValue(id, out HashSet<long>? known)) roofs.UnionWith(known);
            // A mullion hosted by a footprint roof counts even when it is not indexed yet, such as
            // one added since the last IndexChildren.
            if (document.GetElement(new ElementId(id)) is FamilyInstance mullion &&
                mullion.Host is FootPrintRoof hostedRoof) roofs.Add(hostedRoof.Id.Value);
            // A changed id that is an indexed roof and no longer resolves in the document was
            // deleted, so its entries are dropped.
            if (ChildIdsByRoof.ContainsKey(id) && document.GetElement(new ElementId(id)) is null)
                RemoveChildren(id);
        }
        // A Lanlafen roof rebuild can replace native grid-line children while their
        // stable host and panels keep their ids. Refresh owned roofs only then,
        // leaving ordinary binding edits constant-time.
        if (changedIds.Any(id => !RoofsByChild.ContainsKey(id) && document.GetElement(new ElementId(id))
            is CurtainGridLine))
        {
            // Re-indexes every footprint roof the ledger owns, then repeats the reverse lookup so
            // newly created grid-line ids resolve to their roofs.
            foreach (FootPrintRoof roof in ledger.OwnedElementIds()
                .Select(id => document.GetElement(new ElementId(id))).OfType<FootPrintRoof>())
                IndexChildren(roof);
            foreach (long id in changedIds)
                if (RoofsByChild.TryGetValue(id, out HashSet<long>? known)) roofs.UnionWith(known);
        }
        // Keeps only roofs with a ledger identity; a hosted mullion on an unmanaged roof is
        // dropped here.
        return [.. roofs.Where(id => ledger.IdentityForElement(id) is not null)];
    }
    /// <summary>
    /// Empties the index when the cached document is missing, invalid or not equal to the one
    /// given; repeated calls with the same document keep the maps.
    /// </summary>
    private static void EnsureChildrenDocument(Document document)
    {
        if (_childrenDocument?.IsValidObject == true && _childrenDocument.Equals(document)) return;
        ChildIdsByRoof.Clear();
        RoofsByChild.Clear();
        _childrenDocument = document;
    }

    /// <summary>Drop memoized resolution so the next operation re-derives from the live document.</summary>
    internal static void Reset()
    {
        // Clears every memo of type resolution but not the child index, which has its own document
        // check.
        _document = null;
        _mullionTypes = null;
        _sketchType = null;
        Resolved.Clear();
        Created.Clear();
    }

    /// <summary>
    /// The discriminator from which <c>Roof</c> and <c>FootPrintRoof</c> both derive their
    /// writable <c>GLAZING_TYPE</c>. A glazing roof is exactly a roof type authoring it.
    /// </summary>
    internal static bool IsGlazing(RoofType type)
        => type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION) is not null;

    /// <summary>
    /// Resolves a roof type whose measured grid and framing are held by Revit (docs/operations.md
    /// §6). Revit's grid solvers cannot express the authored grid for one roof while another roof
    /// shares the type; a non-shared glazing roof therefore gets its own equal type. A shared one
    /// reuses or duplicates a real glazing type rather than mutating the project's value in
    /// place. <paramref name="construction"/> supplies the finished faces' authoring plane for a
    /// side-wall roof, whose tracked grid lives in that edge plane rather than the ridge plane.
    /// </summary>
    internal static RoofType Resolve(Document doc, CreateRoofCommand command,
        SlopedGlazingRequest? construction = null)
    {
        // A construction request, when given, wins over the command's native glazing; a command
        // with neither is rejected before any document state changes.
        SlopedGlazingRequest request = construction ?? command.NativeGlazing ??
            throw new ArgumentException("The roof states no sloped glazing.", nameof(command));
        RoofGlazingOrientation orientation = RoofGlazingOrientation.Of(command);
        // A new document object invalidates every memo, because the cached types and mullion
        // records are elements of the old document.
        if (!ReferenceEquals(_document, doc)) { Reset(); _document = doc; }
        // Derived from the requested type name and whether the orientation swaps axes; it is the
        // memo key and is passed to the plan.
        string variant = request.VariantName(command.TypeName, orientation.SwapsAxes);
        // A memoized type is returned only while it is still valid and still holds the request, so
        // a type edited since then goes back through planning.
        if (Resolved.TryGetValue(variant, out RoofType? memoized) && memoized is { IsValidObject: true } &&
            Holds(memoized, request, orientation.NativeJoinCondition)) return memoized;

        // Only glazing roof types are candidates; the first one is the base to duplicate when no
        // candidate holds the request.
        RoofType[] roofTypes = [.. doc.HostTypesOf().All(typeof(RoofType)).OfType<RoofType>().Where(IsGlazing)];
        RoofType? basedOn = roofTypes.FirstOrDefault();
        // Each candidate carries whether it already holds the request with this join condition;
        // the plan then uses one, mints a duplicate of the base, or refuses with a reason. An
        // empty type name falls back to a fixed default name.
        FramingTypePlan plan = FramingTypeResolution.Plan(
            command.TypeName.IsEmpty ? "FennoRa Sloped Glazing" : command.TypeName.Value,
            variant,
            [.. roofTypes.Select(type => new FramingTypeCandidate(type.Id.Value, type.Name, Holds(type, request, orientation.NativeJoinCondition)))],
            basedOn?.Id.Value,
            "The project has no Sloped Glazing system roof type to duplicate.");

        // `MullionSlots` are native fields on a roof type positionally aligned with
        // U slot 1, U slot 2, V slot 1, V slot 2. Keep that order explicit here:
        // after FennoRa reversal its geometric U axis is Revit's VGrid, whose
        // mullions are U-facing. Using U/V consistently keeps panel, sizes and
        // per-grid profiles together.
        RoofType result;
        switch (plan)
        {
            // An existing type that already holds the request is reused without edits; only its
            // references are permitted.
            case FramingTypePlan.Use { TypeId: long id }:
                result = (RoofType)doc.GetElement(new ElementId(id))!;
                PermitReferences(result);
                break;
            case FramingTypePlan.Mint { BaseTypeId: long baseId, Name: var name }:
                // The base's own references are permitted before it is duplicated.
                PermitReferences((RoofType)doc.GetElement(new ElementId(baseId))!);
                result = (RoofType)((RoofType)doc.GetElement(new ElementId(baseId))!).Duplicate(name);
                // Both mullion options are written as 0, the value Holds and Read require; SetRule
                // below then sets each layout option to 0 or 1 from whether a spacing is
                // requested.
                result.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION)!.Set(1);
                result.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_OPTION)!.Set(1);
                result.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_MULLION_OPTION)!.Set(0);
                result.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_MULLION_OPTION)!.Set(0);
                SetRule(result, BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION,
                    BuiltInParameter.ROOF_SLOPED_GLAZING_UGRID_SPACING, request.USpacingMeters);
                SetRule(result, BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_OPTION,
                    BuiltInParameter.ROOF_SLOPED_GLAZING_VGRID_SPACING, request.VSpacingMeters);
                // The join condition comes from the orientation, the same value Holds compares
                // against.
                result.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_Glass_Angle_JOIN_CONDITION)!
                    .Set(orientation.NativeJoinCondition);
                // One mullion type fills every slot, so U and V grid mullions share the request's
                // width and depth.
                ElementId mullionId = ResolveMullion(doc, request);
                foreach (BuiltInParameter slot in MullionSlots)
                    result.get_Parameter(slot)!.Set(mullionId);
                // Registering the duplicate makes later HostTypesOf enumerations include it;
                // Created marks it for Settle's panel check.
                doc.HostTypesOf().Register(typeof(RoofType), result);
                Created.Add(result.Id.Value);
                break;
            // Any other plan is read as a refusal and its reason thrown.
            default: throw new InvalidOperationException(((FramingTypePlan.Refuse)plan).Reason);
        }

        // Both a reused and a minted type are memoized under the variant name.
        Resolved[variant] = result;
        return result;
    }

    /// <summary>
    /// Finds or duplicates a rectangular mullion type of the requested width and depth and returns
    /// its id for the roof type's mullion slots.
    /// </summary>
    private static ElementId ResolveMullion(Document doc, SlopedGlazingRequest request)
    {
        // Mullion records are read once per document, since Reset clears them, and without corner
        // measurement.
        _mullionTypes ??= [.. RevitMullionTypes.Records(doc, measureCorners: false)];
        // The statement is a rectangle of the requested width and depth; the plan is cast to
        // Stand, whose Type says whether to use, mint or refuse.
        var plan = (MullionSlotPlan.Stand)CurtainMullionSlotPlan.Stated(new MullionSlotStatement.Rectangle(
            "FennoRa Roof Mullion", request.MullionWidthMeters, request.MullionDepthMeters), _mullionTypes);
        switch (plan.Type)
        {
            case FramingTypePlan.Use { TypeId: long typeId }:
                MullionType existing = (MullionType)doc.GetElement(new ElementId(typeId))!;
                // A reused mullion type is permitted as a reference, as roof types are in
                // PermitReferences.
                RevitNativePreservation.PermitTypeReference(existing);
                return existing.Id;
            case FramingTypePlan.Mint { BaseTypeId: long baseId, Name: var name }:
                var mullion = (MullionType)((MullionType)doc.GetElement(new ElementId(baseId))!).Duplicate(name);
                // Sizes are written to the duplicate; if Revit rejects them the call throws
                // instead of returning an unsized type.
                if (!RevitMullionTypes.WriteSizes(mullion, plan.Spec))
                    throw new InvalidOperationException("Revit refused the roof mullion sizes.");
                // The new record joins the cache so the next request with these sizes can find it
                // rather than minting again.
                _mullionTypes.Add(RevitMullionTypes.Record(mullion));
                return mullion.Id;
            default: throw new InvalidOperationException(((FramingTypePlan.Refuse)plan.Type).Reason);
        }
    }

    /// <summary>
    /// Creates the 2D sketch-authored family-face grid after the native construction has
    /// regenerated, then verifies every requested internal edge. This is deliberately one
    /// place so no writer can accidentally bypass roof Auto Design or require users to edit
    /// a native glazing type to make an otherwise valid framed roof useful.
    /// </summary>
    internal static void SettleCommittedRoof(FootPrintRoof roof, CreateRoofCommand command)
    {
        using Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
            roof.Document, FennoRaTransactionName.For(TransactionOp.UpdateRoof, "Settle roof grid", command.SourceName));
        // A Revit Transaction cannot start while another is open on the document, so this is
        // called after the roof's creating transaction has committed.
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        Settle(roof, command);
        // Any status other than Committed, such as a rollback, is raised as an error.
        if (transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit did not commit the roof grid.");
        // Stations and volumes are checked only when the command authors glazing faces, and only
        // after commit, against the regenerated grids.
        if (command.GlazingFaces.Count > 0)
        {
            (CurtainGrid[] grids, RoofGlazingGridRead read) = ReadGridSnapshot(roof, command);
            if (read.Refusal is { } refusal) throw new InvalidOperationException(refusal);
            // On a station mismatch the message lists each matched face's edge index and its U and
            // V stations.
            if (!RoofGlazingStations.Matches([.. read.Matches.Select(match => match.Stations)], command))
                throw new InvalidOperationException("Revit's roof grid differs from the resolved design faces. " +
                    string.Join("; ", read.Matches.Select(match => $"edge={match.Stations.EdgeIndex} " +
                    $"U={string.Join(',', match.Stations.U)} V={string.Join(',', match.Stations.V)}")));
            // The volume check reuses the same snapshot so grids and matches line up by index.
            RequirePhysicalVolumes(roof, command, grids, read);
        }
    }

    private static void Settle(FootPrintRoof roof, CreateRoofCommand command)
    {
        // HeldBy compares this native request against what Read finds on the roof at that moment.
        SlopedGlazingRequest? expected = command.NativeGlazing;
        RoofGlazingOrientation orientation = RoofGlazingOrientation.Of(command);
        Document document = roof.Document;
        // Revit may create its temporary native U/V grid lines while settling the
        // Auto Design construction. The fixed-grid API intentionally refuses such
        // seed geometry, so let that construction settle first and then replace it
        // below with identical, explicit per-face anchor grids.
        document.Regenerate();
        // Only types duplicated by Resolve are checked here, and only when the roof does not
        // already hold the request; a reused project type skips this step.
        if (Created.Contains(roof.GetTypeId().Value) && !expected.HeldBy(Read(roof, orientation)))
        {
            // Takes the type of the first panel, across all grids, that yields a panel record as
            // the currently stored panel; null when none does.
            ElementType? storedPanel = Enumerable.Select(Enumerable.OfType<Element>(Enumerable.Select(
                roof.CurtainGrids.Cast<CurtainGrid>().SelectMany(grid => grid.GetPanelIds()), document.GetElement)),
                    panel => document.GetElement(panel.GetTypeId())!)
                .OfType<ElementType>().FirstOrDefault(panel => RevitMullionTypes.PanelRecord(panel) is not null);
            // Stand returns a refusal message or null; a message aborts the settle before any grid
            // is changed.
            string? claimed = RevitCurtainPanelTypes.Stand(document, roof.RoofType, storedPanel, expected!.Panel,
                BuiltInParameter.ROOF_SLOPED_GLAZING_PANEL);
            if (claimed is not null) throw new InvalidOperationException(claimed);
        }
        foreach (CurtainGrid grid in roof.CurtainGrids)
        {
            // On a flat roof both grid directions are rotated to the orientation angle, in
            // radians.
            if (orientation.Flat)
            {
                grid.Grid1Angle = orientation.AngleRadians;
                grid.Grid2Angle = orientation.AngleRadians;
            }
            // With a fixed U spacing the grid is justified at its beginning with zero offset, so
            // spaced lines count from the grid origin; V below follows the same rule.
            if (expected.USpacingMeters.HasValue)
            {
                grid.Grid1Justification = CurtainGridAlignType.Beginning;
                grid.Grid1Offset = 0;
            }
            if (expected.VSpacingMeters.HasValue)
            {
                grid.Grid2Justification = CurtainGridAlignType.Beginning;
                grid.Grid2Offset = 0;
            }
        }
        // This second regenerate applies the angle and justification changes before lines are
        // added or read.
        document.Regenerate();
        // Measured grids replace the spaced lines with explicit anchor lines.
        if (command.UsesMeasuredGlazingGrid)
            ApplyGrid(roof, command);
        // The read-back must hold the request after all changes; the exception leaves the
        // transaction uncommitted, and disposing it rolls the work back.
        if (!expected.HeldBy(Read(roof, orientation)))
            throw new InvalidOperationException("Revit did not hold the roof glazing and framing settings.");
        // Re-indexing last picks up grid lines created or deleted during settling.
        IndexChildren(roof);
    }

    /// <summary>
    /// Writes one grid direction's layout as 1 with a spacing when meters is given, else 0 with the
    /// spacing untouched. The spacing is stored in feet, so 1.2 m is written as about 3.94 ft.
    /// </summary>
    private static void SetRule(
        RoofType type, BuiltInParameter layout, BuiltInParameter spacing, double? meters)
    {
        type.get_Parameter(layout)!.Set(meters is null ? 0 : 1);
        if (meters is double distance)
            type.get_Parameter(spacing)!.Set(RevitLengthUnits.ToFeet(distance));
    }

    // Derived by Revit from the preserved native discriminator; see RevitNativePreservation.
    private static void PermitReferences(RoofType type)
    {
        // The type itself is permitted first, then its panel type.
        RevitNativePreservation.PermitTypeReference(type);
        ElementId panelTypeId = type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_PANEL)?.AsElementId()
            ?? ElementId.InvalidElementId;
        // When the type names no panel, the document's default curtain wall panel type is
        // permitted instead.
        if (panelTypeId == ElementId.InvalidElementId)
            panelTypeId = type.Document.GetDefaultFamilyTypeId(
                new ElementId(BuiltInCategory.OST_CurtainWallPanels));
        // Nothing more is permitted when the id does not resolve to an element type.
        if (type.Document.GetElement(panelTypeId) is ElementType panelType)
            RevitNativePreservation.PermitTypeReference(panelType);
    }

    /// <summary>
    /// Same read as ReadGridSnapshot without the grid array.
    /// </summary>
    internal static RoofGlazingGridRead ReadGrids(RoofBase roof, CreateRoofCommand command)
        => ReadGridSnapshot(roof, command).Read;

    internal static (CurtainGrid[] Grids, RoofGlazingGridRead Read) ReadGridSnapshot(
        RoofBase roof, CreateRoofCommand command)
    {
        // Only footprint roofs have curtain grids read here; any other roof yields a refusal with
        // no grids.
        if (roof is not FootPrintRoof footprint)
            return ([], new RoofGlazingGridRead([], "The native roof has no footprint curtain grids."));
        // Indexing on every read keeps the child index current with the grids being observed.
        IndexChildren(footprint);
        CurtainGrid[] grids = [.. footprint.CurtainGrids.Cast<CurtainGrid>()];
        // Each grid is observed with its array position, which matches later return as GridIndex;
        // faces are first shifted to the roof's actual base height.
        RoofGlazingGridRead read = RoofGlazingReadback.Match(
            [.. grids.Select((grid, index) => Observe(roof.Document, grid, index))],
            FacesAtCurrentBase(roof, command));
        return (grids, read);
    }

    /// <summary>
    /// Current finished station intervals of one managed sloped-glazing roof, in
    /// authored-face order; <c>null</c> when the roof authors no glazing or does
    /// not cleanly hold the resolved layout. Multi-face roofs remain one operand.
    /// </summary>
    internal static IReadOnlyList<RoofGlazingStations>? ReadStations(
        RoofBase roof, CreateRoofCommand command)
    {
        // Null when there are no faces, the type is not glazing, or the matcher refuses; otherwise
        // one station set per match.
        if (command.GlazingFaces.Count == 0 || !IsGlazing(roof.RoofType)) return null;
        RoofGlazingGridRead read = ReadGrids(roof, command);
        return read.Refusal is not null ? null : [.. read.Matches.Select(match => match.Stations)];
    }

    /// <summary>Apply one resolved grid per authored face without per-strip references.</summary>
    internal static void ApplyGrid(FootPrintRoof roof, CreateRoofCommand command)
    {
        // An empty face list leaves the roof untouched.
        RoofGlazingFacePlan[] faces = [.. command.GlazingFaces];
        if (faces.Length == 0) return;

        Document document = roof.Document;
        (CurtainGrid[] grids, RoofGlazingGridRead read) = ReadGridSnapshot(roof, command);
        if (read.Refusal is not null) throw new InvalidOperationException(read.Refusal);
        // Already matching stations return early, so applying the same command again deletes and
        // adds nothing.
        if (RoofGlazingStations.Matches([.. read.Matches.Select(match => match.Stations)], command))
            return;

        // Both layout rules must be 0 before explicit lines are added; a type with spacing rules
        // is refused here.
        if (!RulesAreNone(roof.RoofType))
            throw new InvalidOperationException(
                "An explicit roof grid needs a construction type with both spacing rules set to None.");
        // Only U and V lines of grids that matched a face are deleted; Distinct keeps a grid
        // matched by several faces from listing the same line twice.
        ElementId[] existing = [.. read.Matches
            .SelectMany(match => grids[match.GridIndex].GetUGridLineIds()
                .Concat(grids[match.GridIndex].GetVGridLineIds())).Distinct()];
        // Deletion and its regenerate run only when there are lines to remove.
        if (existing.Length > 0)
        {
            document.Delete(existing);
            document.Regenerate();
        }
        (grids, read) = ReadGridSnapshot(roof, command);
        // Grids and matches are read again after deletion, and a refusal now stops before any line
        // is added.
        if (read.Refusal is not null) throw new InvalidOperationException(read.Refusal);
        foreach (RoofGlazingGridMatch match in read.Matches)
        {
            CurtainGrid grid = grids[match.GridIndex];
            // FaceIndex selects the command face, and each face carries its own orientation.
            RoofGlazingFacePlan face = command.GlazingFaces[match.FaceIndex];
            RoofGlazingOrientation orientation = RoofGlazingOrientation.Of(face);
            // U anchors pass alongU false and V anchors alongU true to MapLineDirection, which
            // picks the native grid-line direction for this face's orientation.
            foreach (PointXYZ anchor in face.UAnchorsMeters)
                Add(grid, orientation.MapLineDirection(alongU: false), anchor);
            foreach (PointXYZ anchor in face.VAnchorsMeters)
                Add(grid, orientation.MapLineDirection(alongU: true), anchor);
        }
        // Regenerating before the final read lets Observe see the new lines' segments.
        document.Regenerate();
        RoofGlazingGridRead result = ReadGrids(roof, command);
        if (result.Refusal is not null) throw new InvalidOperationException(result.Refusal);
        // A final mismatch throws, leaving the enclosing transaction to roll back the deleted and
        // added lines.
        if (!RoofGlazingStations.Matches([.. result.Matches.Select(match => match.Stations)], command))
            throw new InvalidOperationException("Revit did not hold the complete resolved roof grid.");
    }

    private static void Add(CurtainGrid grid, bool nativeU, PointXYZ anchor)
    {
        // Anchors are given in meters and converted to Revit feet per coordinate.
        var point = new XYZ(
            RevitLengthUnits.ToFeet(anchor.X), RevitLengthUnits.ToFeet(anchor.Y), RevitLengthUnits.ToFeet(anchor.Z));
        try
        {
            // The false argument asks AddGridLine for a line across all segments rather than one;
            // a null result is treated like a Revit refusal.
            if (grid.AddGridLine(nativeU, point, false) is null)
                throw new InvalidOperationException("Revit refused a resolved roof grid anchor.");
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
        {
            // Revit's exception is wrapped so the message names the anchor and native direction,
            // with the original kept as the inner exception.
            throw new InvalidOperationException(
                $"Revit refused roof grid anchor {anchor}, native U={nativeU}.", exception);
        }
    }

    private static RoofGlazingGridObservation Observe(
        Document document, CurtainGrid grid, int index)
    {
        // Each grid line is recorded by its full-curve endpoints in meters, its U flag, and a flag
        // set when any segment is skipped or the curve is not a straight Line.
        RoofGlazingLine[] lines = [.. Enumerable.Concat(grid.GetUGridLineIds(), grid.GetVGridLineIds())
            .Select(document.GetElement).OfType<CurtainGridLine>()
            .Select(line => new RoofGlazingLine(Meters(line.FullCurve.GetEndPoint(0)),
                Meters(line.FullCurve.GetEndPoint(1)),
                line.IsUGridLine, line.SkippedSegmentCurves.Size > 0 || line.FullCurve is not Line))];
        // Only mullions and panels with solid or mesh geometry are counted.
        int mullions = grid.GetMullionIds().Select(document.GetElement).OfType<Element>().Count(HasBody);
        int panels = grid.GetPanelIds().Select(document.GetElement).OfType<Element>().Count(HasBody);
        // A grid with no lines and no bodied mullions or panels is reported unoccupied, with no
        // points and null counts.
        bool occupied = lines.Length > 0 || mullions > 0 || panels > 0;
        if (!occupied)
            return new RoofGlazingGridObservation(index, [], lines, false, null, null);
        // Outline points come from the endpoints of the segments that exist, two per segment.
        List<PointXYZ> points = [.. Enumerable.Concat(grid.GetUGridLineIds(), grid.GetVGridLineIds())
            .Select(document.GetElement).OfType<CurtainGridLine>()
            .SelectMany(line => line.ExistingSegmentCurves.Cast<Curve>())
            .SelectMany(curve => new[] { Meters(curve.GetEndPoint(0)), Meters(curve.GetEndPoint(1)) })];
        // With fewer than three points, for example one line giving two, the start points of every
        // curtain cell loop are added, so a grid with one line or none still yields points from
        // its cells.
        if (points.Count < 3)
            foreach (CurtainCell cell in grid.GetCurtainCells())
                foreach (CurveArray loop in cell.CurveLoops)
                    points.AddRange(loop.Cast<Curve>().Select(curve => Meters(curve.GetEndPoint(0))));
        return new RoofGlazingGridObservation(index, [.. points], lines, occupied,
            mullions, panels);
    }

    private static IReadOnlyList<RoofGlazingFacePlan> FacesAtCurrentBase(RoofBase roof, CreateRoofCommand command)
    {
        // Effective native base = its Level plus Offset. The desired face plane is
        // authored at the command's level elevation plus its committed base offset.
        ElementId levelId = roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_PARAM)?.AsElementId() ?? roof.LevelId;
        // Without a resolvable level the authored faces are returned unshifted.
        if (roof.Document.GetElement(levelId) is not Level level) return command.GlazingFaces;
        double roofElevation = RevitLengthUnits.ToMeters(
            level.Elevation + (roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0.0));
        // Example: a level at 3.0 m with offset 0.5 m gives 3.5 m; with a command level of 3.0 m
        // and base offset of 0.2 m, delta is 0.3 m and every face point is raised by 0.3 m.
        double delta = roofElevation - command.LevelElevationMeters - command.BaseOffsetMeters;
        PointXYZ Lift(PointXYZ p)
        {
            return p with { Z = p.Z + delta };
        }
        // Origin, boundary and both anchor lists are lifted by the same delta; other face fields
        // are copied unchanged.
        return [.. command.GlazingFaces.Select(face => face with
        {
            OriginMeters = Lift(face.OriginMeters),
            BoundaryMeters = [.. face.BoundaryMeters.Select(Lift)],
            UAnchorsMeters = [.. face.UAnchorsMeters.Select(Lift)],
            VAnchorsMeters = [.. face.VAnchorsMeters.Select(Lift)],
        })];
    }

    private static bool HasBody(Element element)
    {
        // Fine detail is used here, as in the volume sum.
        using var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        GeometryElement? geometry = element.get_Geometry(options);
        return geometry is not null && HasBody(geometry);
    }

    /// <summary>
    /// A body is a solid with faces or a mesh with triangles, searched recursively through instance
    /// geometry; curves and other objects do not count.
    /// </summary>
    private static bool HasBody(GeometryElement geometry) => geometry.Any(item => item switch
    {
        Solid solid => solid.Faces.Size > 0,
        Mesh mesh => mesh.NumTriangles > 0,
        GeometryInstance instance => HasBody(instance.GetInstanceGeometry()),
        _ => false,
    });

    private static PointXYZ Meters(XYZ point) => new(
        RevitLengthUnits.ToMeters(point.X), RevitLengthUnits.ToMeters(point.Y), RevitLengthUnits.ToMeters(point.Z));

    /// <summary>
    /// True only when the type's panel, every mullion slot, both layout rules, both mullion options
    /// and the join condition all match the request.
    /// </summary>
    private static bool Holds(RoofType type, SlopedGlazingRequest request, int joinCondition)
    {
        // A missing panel parameter or panel element gives a null record, which fails at once.
        ElementId panelId = (type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_PANEL)?.AsElementId()
            ?? ElementId.InvalidElementId);
        CurtainPanelTypeRecord? panel = ReadPanel(type.Document.GetElement(panelId) as ElementType);
        if (panel is null || !FramingTypeResolution.PanelHolds(panel, request.Panel)) return false;
        // The requested width is split into two equal sides, the same split Read uses when it
        // rebuilds a request.
        MullionTypeSpec mullion = MullionTypeSpecs.Rectangle(request.MullionWidthMeters / 2.0,
            request.MullionWidthMeters / 2.0, request.MullionDepthMeters);
        // Every slot must resolve to a MullionType of that rectangle; an empty slot fails.
        return MullionSlots.All(slot =>
            type.Document.GetElement(type.get_Parameter(slot)?.AsElementId() ?? ElementId.InvalidElementId) is MullionType found &&
            MullionTypeSpecs.Holds(RevitMullionTypes.Record(found), mullion)) &&
            SameRule(type, BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION,
                BuiltInParameter.ROOF_SLOPED_GLAZING_UGRID_SPACING, request.USpacingMeters) &&
            SameRule(type, BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_OPTION,
                BuiltInParameter.ROOF_SLOPED_GLAZING_VGRID_SPACING, request.VSpacingMeters) &&
            type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_MULLION_OPTION)!.AsInteger() == 0 &&
            type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_MULLION_OPTION)!.AsInteger() == 0 &&
            type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_Glass_Angle_JOIN_CONDITION)!.AsInteger() == joinCondition;
    }

    /// <summary>
    /// Layout must be 1 exactly when a spacing is requested and 0 when none is; the stored spacing
    /// is compared in meters only in the first case.
    /// </summary>
    private static bool SameRule(
        RoofType type, BuiltInParameter layout, BuiltInParameter spacing, double? requested)
        => type.get_Parameter(layout)!.AsInteger() == (requested is null ? 0 : 1) &&
            (requested is not double distance ||
             SymbolParamPlan.Matches(RevitLengthUnits.ToMeters(type.get_Parameter(spacing)!.AsDouble()), distance));

    /// <summary>
    /// Reads only an authored native glazing discriminator, so an ordinary roof
    /// neither needs nor inherits a FennoRa request.
    /// </summary>
    internal static SlopedGlazingRequest? Read(
        RoofBase roof, RoofGlazingOrientation orientation = default)
    {
        RoofType type = roof.RoofType;
        // A roof whose type lacks the glazing discriminator yields null.
        if (!IsGlazing(type)) return null;
        // Mullion options other than 0, or a missing option parameter, make the type unreadable as
        // a request.
        if (type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_MULLION_OPTION)?.AsInteger() != 0 ||
            type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_MULLION_OPTION)?.AsInteger() != 0)
            return null;
        // Layout rules must be 0 or 1.
        if (!SupportedRule(type, BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION) ||
            !SupportedRule(type, BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_OPTION))
            return null;
        // The join condition must equal the orientation's; the default orientation is used when
        // none is passed.
        if (type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_Glass_Angle_JOIN_CONDITION)?.AsInteger()
            != orientation.NativeJoinCondition)
            return null;
        var mullions = MullionSlots.Select(slot =>
                roof.Document.GetElement(type.get_Parameter(slot)?.AsElementId() ?? ElementId.InvalidElementId))
            .OfType<MullionType>().Select(mullion => RevitMullionTypes.Record(mullion)).ToArray();
        // OfType drops slots that are empty or not mullion types, so a shorter array means a slot
        // is missing; every slot must also be a rectangle.
        if (mullions.Length != MullionSlots.Length || mullions.Any(mullion => mullion.Shape != MullionShape.Rectangle))
            return null;
        MullionTypeRecord first = mullions[0];
        // For example, sides of 0.03 and 0.03 give a width of 0.06 m, which is rebuilt as 0.03 on
        // each side. Every other slot must hold that same spec.
        double width = first.Values[MullionParameter.WidthSide1] + first.Values[MullionParameter.WidthSide2];
        double depth = first.Values[MullionParameter.Thickness];
        MullionTypeSpec spec = MullionTypeSpecs.Rectangle(width / 2.0, width / 2.0, depth);
        if (mullions.Any(mullion => !MullionTypeSpecs.Holds(mullion, spec))) return null;
        // The panel parameter must name an element type with a readable panel record.
        if (roof.Document.GetElement(type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_PANEL)
                ?.AsElementId() ?? ElementId.InvalidElementId) is not ElementType panelType) return null;
        CurtainPanelTypeRecord? panel = ReadPanel(panelType);
        if (panel is null) return null;
        // Native U is the V-grid axis after FennoRa reversal; maintain the same
        // authored-plane convention in either direction.
        var windows = new SlopedGlazingRequest(
            Spacing(type, BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION,
                BuiltInParameter.ROOF_SLOPED_GLAZING_UGRID_SPACING),
            Spacing(type, BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_OPTION,
                BuiltInParameter.ROOF_SLOPED_GLAZING_VGRID_SPACING),
            width, depth,
            new CurtainPanelStatement(panel.Name, panel.OffsetMeters, panel.ThicknessMeters,
                panel.MaterialName, panel.Appearance));
        // The rebuilt request is returned only if the roof's actual mullions and panels also match
        // it, not just the type.
        return ActualChildrenHold(roof, windows, spec) ? windows : null;
    }

    private static bool ActualChildrenHold(
        RoofBase roof, SlopedGlazingRequest request, MullionTypeSpec mullion)
    {
        // Non-footprint roofs fail; a footprint roof without grids passes.
        if (roof is not FootPrintRoof footprint) return false;
        Document document = roof.Document;
        foreach (CurtainGrid grid in footprint.CurtainGrids.Cast<CurtainGrid>())
        {
            // Every mullion must be a Mullion whose type matches the rectangle spec.
            foreach (ElementId id in grid.GetMullionIds())
            {
                if (document.GetElement(id) is not Mullion child ||
                    document.GetElement(child.GetTypeId()) is not MullionType type ||
                    !MullionTypeSpecs.Holds(RevitMullionTypes.Record(type), mullion)) return false;
            }
            // Only panels with a body are checked, so empty cells do not fail the test.
            foreach (Element child in Enumerable.OfType<Element>(
                Enumerable.Select(grid.GetPanelIds(), document.GetElement)).Where(HasBody))
            {
                if (document.GetElement(child.GetTypeId()) is not ElementType type ||
                    ReadPanel(type) is not { } panel || !FramingTypeResolution.PanelHolds(panel, request.Panel))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Layout 1 yields the stored spacing in meters; layout 0 or a missing parameter yields null.
    /// </summary>
    private static double? Spacing(RoofType type, BuiltInParameter layout, BuiltInParameter spacing)
        => type.get_Parameter(layout)?.AsInteger() == 1
            ? RevitLengthUnits.ToMeters(type.get_Parameter(spacing)!.AsDouble()) : null;

    /// <summary>
    /// Reads and maps a finished native roof into the orientation of its reverse
    /// edit. Its committed rules are continued only against that same stored roof,
    /// never against an earlier, reused, or unrelated sloped-glazing roof type.
    /// </summary>
    internal static SlopedGlazingRequest? ReadForReverse(RoofBase roof, CreateRoofCommand? accepted)
    {
        // Without an accepted command the default orientation is used for both reading and
        // mapping.
        RoofGlazingOrientation orientation = accepted is null ? default : RoofGlazingOrientation.Of(accepted);
        SlopedGlazingRequest? stored = Read(roof, orientation);
        // MapRules maps the stored request into the orientation of the edit.
        SlopedGlazingRequest? mapped = stored is null ? null : orientation.MapRules(stored);
        // The panel name is replaced by the alias read from the panel type, given the accepted
        // command's panel.
        if (mapped is not null &&
            roof.Document.GetElement(roof.RoofType.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_PANEL)!
                .AsElementId()) is ElementType panelType)
            mapped = mapped with
            {
                Panel = mapped.Panel with { Name = RevitCurtainPanelAlias.ReadName(
                    panelType, accepted?.SlopedGlazing?.Panel) },
            };
        // Unless the accepted command uses a measured grid on a type whose rules are both 0, the
        // mapped request is returned as is.
        if (mapped is null || accepted?.UsesMeasuredGlazingGrid != true || !RulesAreNone(roof.RoofType))
            return mapped;
        // Native User creation remains a None/None UV request, so retain the
        // accepted content's exact spacing for edit idempotency.
        return mapped with
        {
            USpacingMeters = accepted.SlopedGlazing!.USpacingMeters,
            VSpacingMeters = accepted.SlopedGlazing.VSpacingMeters,
        };
    }

    private static bool SupportedRule(RoofType type, BuiltInParameter parameter)
    {
        // Only 0 and 1 are accepted, the two values SetRule writes and Spacing reads.
        int option = type.get_Parameter(parameter).AsInteger();
        return option == 0 || option == 1;
    }

    private static CurtainPanelTypeRecord? ReadPanel(ElementType? type)
    {
        // A null type, a missing material parameter, or one not storing an element id gives null.
        Parameter? material = type?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
        if (material?.StorageType != StorageType.ElementId) return null;
        // An unset material is allowed, but a set one must resolve to a Material.
        if (material.AsElementId() != ElementId.InvalidElementId &&
            type!.Document.GetElement(material.AsElementId()) is not Material) return null;
        return RevitMullionTypes.PanelRecord(type!);
    }

    /// <summary>
    /// True only for a glazing type whose two layout rules are both 0.
    /// </summary>
    private static bool RulesAreNone(RoofType type)
        => IsGlazing(type) &&
            type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION).AsInteger() == 0 &&
            type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_OPTION).AsInteger() == 0;

    internal static bool FrameHolds(RoofBase roof, CreateRoofCommand command)
    {
        // Reads the roof in the command's orientation.
        SlopedGlazingRequest? current = Read(roof, RoofGlazingOrientation.Of(command));
        // With faces, the grid stations must match before the framing is compared.
        if (command.GlazingFaces.Count > 0 &&
            !RoofGlazingStations.Matches(ReadStations(roof, command), command)) return false;
        // The native request must be held in full, or, for a measured grid, only the framing part
        // of the sloped glazing.
        return command.NativeGlazing?.HeldBy(current) == true ||
            (command.UsesMeasuredGlazingGrid && command.SlopedGlazing?.FramingHeldBy(current) == true);
    }

    internal static RoofType ResolveSketchType(Document document)
    {
        // The cache is reused only while valid, in the same document and still without rules or
        // mullions.
        if (_sketchType is { IsValidObject: true } cached &&
            cached.Document.Equals(document) && IsEmptySketch(cached)) return cached;
        RoofType[] roofTypes = [.. document.HostTypesOf().All(typeof(RoofType)).OfType<RoofType>().Where(IsGlazing)];
        // An existing glazing type that is already an empty sketch is reused after its references
        // are permitted.
        RoofType? indexed = roofTypes.FirstOrDefault(IsEmptySketch);
        if (indexed is not null)
        {
            PermitReferences(indexed);
            return _sketchType = indexed;
        }
        // No candidate is empty at this point, so the first glazing type is the base; any plan
        // other than Mint is thrown as a refusal.
        FramingTypePlan plan = FramingTypeResolution.Plan(
            "FennoRa Unframed Roof Sketch", "FennoRa Unframed Roof Sketch (No grid)",
            [.. roofTypes.Select(type => new FramingTypeCandidate(type.Id.Value, type.Name, IsEmptySketch(type)))],
            roofTypes.FirstOrDefault()?.Id.Value,
            "The project has no Sloped Glazing roof type.");
        if (plan is not FramingTypePlan.Mint { BaseTypeId: long baseId, Name: var name })
            throw new InvalidOperationException(((FramingTypePlan.Refuse)plan).Reason);
        RoofType basedOn = (RoofType)document.GetElement(new ElementId(baseId))!;
        PermitReferences(basedOn);
        var sketch = (RoofType)basedOn.Duplicate(name);
        // All mullion slots are cleared and both layout rules set to 0, exactly what IsEmptySketch
        // checks.
        foreach (BuiltInParameter slot in MullionSlots)
            sketch.get_Parameter(slot)!.Set(ElementId.InvalidElementId);
        sketch.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION)!.Set(0);
        sketch.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_OPTION)!.Set(0);
        document.HostTypesOf().Register(typeof(RoofType), sketch);
        return _sketchType = sketch;
    }

    /// <summary>
    /// Both layout rules 0 and every mullion slot unset.
    /// </summary>
    private static bool IsEmptySketch(RoofType type)
        => type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_UGRID_OPTION).AsInteger() == 0 &&
            type.get_Parameter(BuiltInParameter.ROOF_SLOPED_GLAZING_LAYOUT_VGRID_OPTION).AsInteger() == 0 &&
            MullionSlots.All(slot => type.get_Parameter(slot).AsElementId() == ElementId.InvalidElementId);

    internal static void RequirePhysicalVolumes(
        FootPrintRoof roof, CreateRoofCommand command)
    {
        // Skips reading the grids when no face expects either volume.
        if (!command.GlazingFaces.Any(face => face.ExpectedMullionVolumeM3 is not null ||
                face.ExpectedPanelVolumeM3 is not null)) return;
        (CurtainGrid[] grids, RoofGlazingGridRead read) = ReadGridSnapshot(roof, command);
        RequirePhysicalVolumes(roof, command, grids, read);
    }

    private static void RequirePhysicalVolumes(
        FootPrintRoof roof, CreateRoofCommand command, CurtainGrid[] grids,
        RoofGlazingGridRead read)
    {
        // A refusal throws before any volume is summed.
        if (read.Refusal is not null) throw new InvalidOperationException(read.Refusal);
        // One fine-detail Options instance serves every geometry read in the loop and in
        // SumVolume.
        using var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        foreach (RoofGlazingGridMatch match in read.Matches)
        {
            RoofGlazingFacePlan? face = command.GlazingFaces[match.FaceIndex];
            // Faces without expectations are skipped, and grids that matched no face are never
            // checked.
            if (face.ExpectedMullionVolumeM3 is null && face.ExpectedPanelVolumeM3 is null) continue;
            CurtainGrid grid = grids[match.GridIndex];
            double? mullionVolume = SumVolume(grid.GetMullionIds());
            double? panelVolume = SumVolume(grid.GetPanelIds());
            // PhysicalVolumesHold receives null for any sum that could not be measured.
            if (!face.PhysicalVolumesHold(mullionVolume, panelVolume))
                throw new InvalidOperationException(
                    $"Revit's roof physical volumes differ from the resolved design face {face.EdgeIndex}: " +
                    $"mullions {mullionVolume:R}/{face.ExpectedMullionVolumeM3:R}, " +
                    $"panels {panelVolume:R}/{face.ExpectedPanelVolumeM3:R} m³ (native/design).");
        }

        // Returns null when any id no longer resolves or any part's volume is unknown; an element
        // with no geometry adds zero.
        double? SumVolume(IEnumerable<ElementId> ids)
        {
            double sum = 0;
            foreach (ElementId id in ids)
            {
                Element? element = roof.Document.GetElement(id);
                if (element is null) return null;
                GeometryElement? geometry = element.get_Geometry(options);
                double? volume = geometry is null ? 0 : PhysicalVolume(geometry);
                if (volume is not { } value) return null;
                sum += value;
            }
            // Revit's API reports volume in cubic feet; Compare V consumes cubic meters.
            double metersPerFoot = RevitLengthUnits.ToMeters(1);
            // Feet are cubed: with 0.3048 m per foot, 10 ft³ becomes about 0.283 m³.
            return sum * metersPerFoot * metersPerFoot * metersPerFoot;
        }
    }

    private static double? PhysicalVolume(GeometryElement? geometry)
    {
        // Missing geometry counts as zero volume.
        if (geometry is null) return 0;
        double sum = 0;
        foreach (GeometryObject item in geometry)
        {
            // Solids with faces give their volume, meshes with triangles make the total unknown,
            // instances recurse, and anything else adds nothing.
            double? current = item switch
            {
                Solid { Faces.Size: > 0 } solid => solid.Volume,
                Mesh { NumTriangles: > 0 }      => null,
                GeometryInstance instance       => PhysicalVolume(instance.GetInstanceGeometry()),
                _                               => 0,
            };
            // An unknown, negative or non-finite part makes the whole sum null rather than a
            // partial total.
            if (current is not { } value || value < 0 || !double.IsFinite(value)) return null;
            sum += value;
        }
        return sum;
    }
}
