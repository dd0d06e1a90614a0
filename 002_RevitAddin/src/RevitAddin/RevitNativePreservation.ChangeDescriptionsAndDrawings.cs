/*
 * Describes how protected native elements have changed, as bounded readable text, and runs one
 * drawing request inside a single native operation. It also builds observations that freeze a
 * serialized reading of drawing references such as elevation markers, levels, types and views, so
 * a later read can be compared against it. ChangedPropertyOf passes each original protected state
 * through ChangeOf. ChangeOf re-reads the element, compares the readings through
 * NativeStateDifference and adds wall-join context for curve differences. ExecuteDrawing holds
 * _drawingRequest and DrawingListingViews only while Execute runs and clears both in its finally
 * block. Each capture method hands Freeze a reader delegate and returns an Observation whose check
 * compares the frozen string with a fresh read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Parameter = Autodesk.Revit.DB.Parameter;
using WallType = Autodesk.Revit.DB.WallType;
using Serilog;
using Grid = Autodesk.Revit.DB.Grid;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Level = Autodesk.Revit.DB.Level;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// Finds the accepted-checkpoint entity with this exact name (ordinal, case-sensitive) and type
    /// CurtainWallInstance, then parses its Data into a curtain wall command. With several matches,
    /// the first one in snapshot order wins.
    /// </summary>
    private CreateCurtainWallCommand? FindAcceptedCurtainWallCommand(string sourceName)
    {
        WireEntity? entity = _acceptedCheckpoint?.Snapshot.Entities.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, sourceName, StringComparison.Ordinal)
            && string.Equals(candidate.Type, "CurtainWallInstance", StringComparison.Ordinal));
        // A missing checkpoint and a missing matching entity both end here as null, before any
        // deserialization is tried.
        if (entity is null) return null;
        CurtainWallInstance? accepted = JsonSerializer.Deserialize<CurtainWallInstance>(entity.Data);
        return accepted is null ? null
            : ForwardTranslator.TryParseCurtainWall(sourceName, accepted);
    }

    /// <summary>Bounded internal witness for a recovered mixed-failure hold.</summary>
    internal string DescribePreviousState(long id)
    {
        // Ids that were never frozen into _latest get the fixed text. Otherwise the before-kind is
        // followed by two lowercase flags: whether the id is in _added and whether _created has it
        // as a key.
        if (!_latest.TryGetValue(id, out ProtectedState? state)) return "no protected before-state";
        (string beforeClass, string beforeCategory) = NativeStateDifference.KindBefore(state.State);
        return $"beforeClass={beforeClass}; beforeCategory={beforeCategory}; created_in_operation={_added.Contains(id).ToString().ToLowerInvariant()}; " +
               $"recorded_root={_created.ContainsKey(id).ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// Builds text of the form " (a; b; c)" from the differing states, with a leading space so
    /// callers can append it directly. The returned element is the first non-null hold element
    /// found. Sources lists only the source names that ChangeOf reported as covered.
    /// </summary>
    private (string Text, NativeHoldElement? Element, IReadOnlyList<string> Sources) ChangedPropertyOf(Observation observation)
    {
        List<string> changes = new();
        List<string> provenance = new();
        NativeHoldElement? element = null;
        foreach (ProtectedState state in observation.Original)
        {
            (string? description, NativeHoldElement? source, string? covered) = ChangeOf(state);
            // States with no description differ only within their allowances, so they are skipped
            // and do not use up any of the six slots.
            if (description is null) continue;
            element ??= source;
            changes.Add(description);
            if (covered is not null) provenance.Add(covered);
            // Stops after six described changes, so the text stays bounded however many states
            // differ.
            if (changes.Count == 6) break;
        }
        return (changes.Count == 0 ? " (no protected reading differs beyond what its check allows)"
                    : " (" + string.Join("; ", changes) + ")", element, provenance);
    }

    /// <summary>
    /// Passing observedState supplies an already-read string and skips the call to state.Read on
    /// the live element.
    /// </summary>
    private (string? Description, NativeHoldElement? Element, string? Covered) ChangeOf(
        ProtectedState state, string? observedState = null)
    {
        Element? current = _document!.GetElement(new ElementId(state.Id));
        // Numeric ids can be reused, so the stored UniqueId must also match before the live
        // element counts as the same one. A deleted element and a reused id both give the "gone"
        // description.
        if (current is null || current.UniqueId != state.Uid)
        {
            (string kind, string category) = NativeStateDifference.KindBefore(state.State);
            // No live element exists here, so the hold element carries an empty unique id and only
            // the stored numeric id.
            return ($"element {state.Id} (was {kind}, category {category}) is gone or has a different identity",
                new NativeHoldElement(string.Empty, state.Id), null);
        }
        string observed;
        // A reader that throws becomes a description naming the exception type instead of
        // escaping, so one unreadable element does not stop the whole report.
        try { observed = observedState ?? state.Read(current); }
        catch (Exception outcome)
        {
            return ($"{current.GetType().Name} {state.Id} cannot be read ({outcome.GetType().Name})",
                RevitNativeHoldElement.Of(current), null);
        }
        (string before, string after) = OnStandingViews(state.State, observed, current);
        NativeStateDifference? difference = NativeStateDifference.Between(
            before, after, state.SectionWitnesses, state.WithinRoundOff);
        // A null difference means the readings agree within the section witnesses and round-off
        // allowance. The all-null tuple is what ChangedPropertyOf skips.
        if (difference is null) return (null, null, null);

        bool nameCovered = false;
        string? covered;
        try
        {
            // nameCovered is true only when the stamp read succeeds and returns a name. A throwing
            // read puts a placeholder into the description but yields no Covered source.
            covered = RevitElementIdentityStamp.ReadSourceName(current);
            nameCovered = covered is not null;
        }
        catch (Exception outcome)
        {
            covered = "<unreadable:" + outcome.GetType().Name + ">";
        }
        string diff = difference.Describe(covered, _added.Contains(state.Id));
        // Join context is appended only when the difference starts at state.curve, meaning the
        // wall's location line moved.
        string context = current is Wall wall && diff.StartsWith("state.curve", StringComparison.Ordinal)
            ? JoinContext(wall) : string.Empty;
        return ($"{current.GetType().Name} {state.Id} at {diff}{context}",
            RevitNativeHoldElement.Of(current),
            nameCovered ? covered : null);
    }

    private static string JoinContext(Wall wall)
    {
        // Walls without a location curve get no join context.
        if (wall.Location is not LocationCurve location) return string.Empty;
        try
        {
            // Lists what is joined at the start (0) and end (1) of the location curve.
            return WallJoinContext.Describe(JoinEnd(0), JoinEnd(1));
        }
        catch (Exception outcome)
        {
            // Context never outranks or replaces the exact coordinate evidence.
            // Revit can legitimately refuse an otherwise readable join query
            // during a transaction, and that read failure must not mask the
            // underlying source-geometry divergence.
            return "; joins unreadable (" + outcome.GetType().Name + ")";
        }

        // Lists the elements joined at the given end, leaving out the wall itself, as "TypeName
        // id" with an invariant-culture id.
        IReadOnlyList<string> JoinEnd(int end) => location.get_ElementsAtJoin(end).Cast<Element>()
            .Where(joined => joined.Id != wall.Id)
            .Select(joined => joined.GetType().Name + " " + joined.Id.Value.ToString(CultureInfo.InvariantCulture))
            .ToArray();
    }

    /// <summary>
    /// Grid, ReferencePlane, Wall and FamilyInstance get their own kinds. Every other target
    /// element falls into Qualified.
    /// </summary>
    private static NativeReferenceTarget ReferenceTargetKind(Element target) => target switch
    {
        Grid => NativeReferenceTarget.Grid,
        ReferencePlane => NativeReferenceTarget.ReferencePlane,
        Wall => NativeReferenceTarget.Wall,
        FamilyInstance => NativeReferenceTarget.Instance,
        _ => NativeReferenceTarget.Qualified,
    };

    /// <summary>
    /// Each supported target type gets an anonymous placement object. A wall without a location
    /// line, a missing bounding box, or any other target type throws instead of giving a partial
    /// placement.
    /// </summary>
    private object TargetPlacement(Element target) => target switch
    {
        Grid grid => new
        {
            curve = ReadCurveProperties(grid.Curve),
        },
        ReferencePlane plane => new
        {
            bubbleEnd = Point(plane.BubbleEnd),
            freeEnd = Point(plane.FreeEnd),
            normal = Point(plane.Normal),
        },
        Wall basis => new
        {
            curve = ReadCurveProperties((basis.Location as LocationCurve
                ?? throw new InvalidOperationException("A referenced wall has no location line.")).Curve),
            typeNative = _document!.GetElement(basis.GetTypeId())?.UniqueId,
            flipped = basis.Flipped,
            width = basis.Width,
            locationLine = basis.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger(),
            layers = LayerPlacement(basis.WallType),
            box = PlacementBox(basis),
        },
        FamilyInstance instance => new
        {
            transform = PlacementTransform(instance.GetTotalTransform()),
            typeNative = instance.Symbol.UniqueId,
            box = PlacementBox(instance),
        },
        _ => throw new InvalidOperationException("The reference's target has no qualified placement."),
    };

    /// <summary>
    /// Returns null for wall types without a compound structure. Otherwise it gives every layer
    /// width and the indices of the first and last core layers; the using statement disposes the
    /// structure afterwards.
    /// </summary>
    private static object? LayerPlacement(WallType type)
    {
        using CompoundStructure? structure = type.GetCompoundStructure();
        return structure is null ? null : new
        {
            widths = structure.GetLayers().Select(layer => layer.Width).ToArray(),
            core = new[] { structure.GetFirstCoreLayerIndex(), structure.GetLastCoreLayerIndex() },
        };
    }

    private static double[][] PlacementBox(Element element)
    {
        // Passing null as the view reads the model extent, not a view-specific box. An element
        // with no box throws.
        BoundingBoxXYZ? box = element.get_BoundingBox(null)
            ?? throw new InvalidOperationException("A referenced element has no extent.");
        return new[] { Point(box.Min), Point(box.Max) };
    }

    /// <summary>
    /// Four rows in fixed order: origin, then the X, Y and Z basis vectors.
    /// </summary>
    private static double[][] PlacementTransform(Transform transform) =>
        new[] { Point(transform.Origin), Point(transform.BasisX), Point(transform.BasisY), Point(transform.BasisZ) };

    private IEnumerable<Reference> DimensionReferencesOf(Dimension dimension, bool measurementFollows)
    {
        // Only a zero-segment dimension in the constraints category, and only when
        // measurementFollows, gets its references sorted by their stable representation (ordinal).
        // That gives a fixed order instead of the order Revit returns them in.
        if (measurementFollows && dimension.Category?.BuiltInCategory == BuiltInCategory.OST_Constraints
            && dimension.NumberOfSegments == 0)
        {
            IEnumerable<Reference> ends = dimension.References.Cast<Reference>()
                .OrderBy(reference => reference.ConvertToStableRepresentation(_document!), System.StringComparer.Ordinal);
            return ends;
        }
        return dimension.References.Cast<Reference>();
    }

    /// <summary>
    /// Non-null only while ExecuteDrawing is running; holds schedule state keyed by view element
    /// id.
    /// </summary>
    internal IReadOnlyDictionary<long, string>? DrawingListingViews { get; private set; }

    internal NativeDrawingResult ExecuteDrawing(NativeDrawingRequest request,
        Func<NativeDrawingResult> write)
    {
        // Refuses a nested request while another drawing is active, and any request whose policy
        // validation returns an error.
        if (_drawingRequest is not null
            || NativeDrawingPolicy.Validate(request.Drawing) is not null)
        {
            throw new InvalidOperationException(
                "A valid drawing request must own one native operation.");
        }

        Dictionary<long, string> listingViews = new();
        // A schedule placement records the target schedule's state before the write. A view id
        // that does not resolve to a ViewSchedule leaves the dictionary empty.
        if (request.Drawing.Kind == "schedule_placement"
            && _document!.GetElement(request.Drawing.ViewUniqueId)
                is ViewSchedule circuitedViewSchedule)
        {
            listingViews[circuitedViewSchedule.Id.Value] =
                RevitScheduleState.Read(circuitedViewSchedule);
        }
        DrawingListingViews = listingViews;
        _drawingRequest = request;
        try
        {
            // Success means the write reports status "created". A refusal becomes a Refused result
            // marked as having had no effect.
            return Execute("Lanlafen AI: Create Drawing", write,
                result => result.Status == "created",
                reason => NativeDrawingResult.Refused(reason, request.Drawing) with
                {
                    DefinitiveNoEffect = true,
                });
        }
        finally
        {
            // Cleared in finally so that a throwing write does not leave a stale request that
            // would block the next call.
            _drawingRequest = null;
            DrawingListingViews = null;
        }
    }

    internal Observation CaptureElevationMarkerPlacementReference(
        ElevationMarker marker, ViewSection placedElevation)
    {
        // Accepts only a non-template elevation view that this marker is verified to hold.
        if (placedElevation.ViewType != ViewType.Elevation || placedElevation.IsTemplate
            || !RevitDrawingCreator.MarkerHoldsElevation(marker, placedElevation.Id))
        {
            throw new InvalidOperationException(
                "Only the verified parent elevation marker of a placed elevation qualifies.");
        }

        // The reader checks again on every call that the marker still holds the elevation. The
        // observation's check compares the frozen string with a fresh read of the same marker
        // object.
        ProtectedState state = Freeze(marker, current => ReadElevationMarkerState(current, placedElevation.Id));
        return new Observation(
            new HashSet<long> { state.Id },
            () => state.State == state.Read(marker),
            () => new[] { state },
            [state],
            null,
            null);
    }

    private string ReadElevationMarkerState(Element current, ElementId placedElevationId)
    {
        if (current is not ElevationMarker marker
            || !RevitDrawingCreator.MarkerHoldsElevation(marker, placedElevationId))
            throw new InvalidOperationException(
                "The verified parent elevation marker no longer holds the placed elevation.");
        // Covers every slot index, including empty ones; for example, a MaximumViewCount of 4
        // gives slots 0, 1, 2 and 3.
        int[] slots = Enumerable.Range(0, marker.MaximumViewCount).ToArray();
        // Parameters are ordered by id so that the serialized text does not depend on enumeration
        // order. Any change to slots, location, bounds, metadata or sibling views alters the
        // string.
        return JsonSerializer.Serialize(new
        {
            type = marker.GetType().FullName,
            uid = marker.UniqueId,
            name = marker.Name,
            pinned = marker.Pinned,
            owner = marker.OwnerViewId.Value,
            typeId = marker.GetTypeId().Value,
            currentViews = marker.CurrentViewCount,
            maximumViews = marker.MaximumViewCount,
            isReference = marker.IsReference,
            orientationSlots = slots.Select(slot => new
            {
                slot,
                available = marker.IsAvailableIndex(slot),
                viewId = marker.GetViewId(slot).Value,
                viewUid = _document!.GetElement(marker.GetViewId(slot))?.UniqueId,
            }).ToArray(),
            location = MarkerLocationState(marker.Location),
            bounds = MarkerBoundsState(marker),
            parameters = marker.Parameters.Cast<Parameter>()
                .OrderBy(parameter => parameter.Id.Value).Select(MarkerParameterState).ToArray(),
            metadata = RevitNativeMetadataState.ReadStorage(
                marker, new HashSet<Guid>(), false),
            occupiedSiblings = slots.Select(marker.GetViewId)
                    .Where(id => id != ElementId.InvalidElementId && id != placedElevationId)
                    .Select(id => _document!.GetElement(id) is ViewSection sibling
                        ? ReadFullDrawingView(sibling)
                        : throw new InvalidOperationException(
                            "An occupied sibling marker slot has no readable elevation view."))
                    .ToArray(),
        });
    }

    private static object MarkerParameterState(Parameter parameter)
    {
        // For listed placement parameters whose value IsDerivedValue, presence and value are
        // serialized as null. Only their identity and definition then take part in the comparison.
        bool derived = ElevationMarkerPlacementParameters.Contains(parameter.Id.Value)
            && IsDerivedValue(parameter);
        return new
        {
            id = parameter.Id.Value,
            shared = parameter.IsShared ? parameter.GUID : (Guid?)null,
            storage = parameter.StorageType.ToString(),
            name = parameter.Definition.Name,
            dataType = parameter.Definition.GetDataType().TypeId,
            presence = derived ? null : (bool?)parameter.HasValue,
            readOnly = parameter.IsReadOnly,
            // Never fabricate a missing association. Revit 2026 exposes the direct
            // read only where associations can exist; stored ID -1 is retained.
            associatedGlobal = parameter.CanBeAssociatedWithGlobalParameters()
                ? parameter.GetAssociatedGlobalParameter().Value : -1L,
            value = derived ? null : MarkerRawParameterValue(parameter),
        };
    }

    private static object? MarkerRawParameterValue(Parameter parameter)
    {
        // Parameters without a value, and those with StorageType.None, give null. ElementId values
        // are stored as their numeric id, and any other storage type throws.
        if (!parameter.HasValue) return null;
        return parameter.StorageType switch
        {
            StorageType.Double => parameter.AsDouble(),
            StorageType.Integer => parameter.AsInteger(),
            StorageType.String => parameter.AsString(),
            StorageType.ElementId => parameter.AsElementId().Value,
            StorageType.None => null,
            _ => throw new InvalidOperationException("Unsupported native parameter storage."),
        };
    }

    /// <summary>
    /// Point locations keep their rotation and curve locations keep both endpoints. Any other
    /// location kind is recorded only by its type name and read-only flag.
    /// </summary>
    private static object? MarkerLocationState(Location? location) => location switch
    {
        LocationPoint point => new
        {
            kind = "point",
            X = point.Point.X,
            Y = point.Point.Y,
            Z = point.Point.Z,
            R = point.Rotation,
        },
        LocationCurve curve => new
        {
            kind = "curve",
            start = new[] { curve.Curve.GetEndPoint(0).X, curve.Curve.GetEndPoint(0).Y, curve.Curve.GetEndPoint(0).Z },
            end = new[] { curve.Curve.GetEndPoint(1).X, curve.Curve.GetEndPoint(1).Y, curve.Curve.GetEndPoint(1).Z },
        },
        null => null,
        _ => new { kind = "opaque", type = location.GetType().FullName, readOnly = location.IsReadOnly },
    };

    private static object? MarkerBoundsState(Element element)
    {
        using BoundingBoxXYZ? bounds = element.get_BoundingBox(null);
        // Records the model-space box together with its enabled flag and full transform, so a
        // rotated box shows up even when Min and Max stay the same.
        return bounds is null ? null : new
        {
            bounds.Enabled,
            Min = new[] { bounds.Min.X, bounds.Min.Y, bounds.Min.Z },
            Max = new[] { bounds.Max.X, bounds.Max.Y, bounds.Max.Z },
            Origin = new[] { bounds.Transform.Origin.X, bounds.Transform.Origin.Y, bounds.Transform.Origin.Z },
            X = new[] { bounds.Transform.BasisX.X, bounds.Transform.BasisX.Y, bounds.Transform.BasisX.Z },
            Y = new[] { bounds.Transform.BasisY.X, bounds.Transform.BasisY.Y, bounds.Transform.BasisY.Z },
            Z = new[] { bounds.Transform.BasisZ.X, bounds.Transform.BasisZ.Y, bounds.Transform.BasisZ.Z },
        };
    }

    /// <summary>
    /// Schedules use their own schedule reading. Any other element is cast to View, so it must be a
    /// view.
    /// </summary>
    private string ReadFullDrawingView(Element current) => current switch
    {
        ViewSchedule schedule => RevitScheduleState.Read(schedule),
        _ => JsonSerializer.Serialize(new
        {
            identity = ReadNewViewIdentity(current),
            state = ViewState(current),
            graphics = AuthoredViewGraphics((View)current),
        }),
    };

    internal Observation CaptureDrawingReference(Element element,
        NativeDrawingSpec? drawing = null)
    {
        // The arms are tried in order, so Level and ElementType are matched before the general
        // View arm. Elements of any other kind need a tag or dimension drawing, otherwise they
        // throw.
        return element switch
        {
            Level =>
                FreezeSingle(element, current => JsonSerializer.Serialize(
                    new
                    {
                        identity = current.VersionGuid,
                        name = ReadNewViewIdentity(current),
                        elevation = RevitLevelElevation.ProjectFeet((Level)current),
                    })),
            ElementType =>
                FreezeSingle(element, current => TypeState((ElementType)current, null, false, null)),
            ElevationMarker =>
                FreezeSingle<ElevationMarker>(element, current => JsonSerializer.Serialize(
                    new
                    {
                        uid = current.UniqueId,
                        name = current.Name,
                        owner = current.OwnerViewId.Value,
                        typeId = current.GetTypeId().Value,
                    })),
            View view => CaptureDrawingViewReference(view, drawing),
            _ when drawing is { Kind: "tag" or "dimension" } =>
                FreezeSingle(element, current => JsonSerializer.Serialize(
                    new { identity = current.VersionGuid, name = ReadNewViewIdentity(current) })),
            _ => throw new InvalidOperationException("This native drawing reference has no preservation profile."),
        };
    }

    private Observation CaptureDrawingViewReference(View view, NativeDrawingSpec? drawing)
    {
        // Only the view that a viewport drawing places is read in full right now. Later reads are
        // compared through NativeDrawingPlacementState against that snapshot, limited to
        // DrawingPlacementParameters.
        bool createdPlacement = drawing is { Kind: "viewport" }
            && drawing.ViewUniqueId == view.UniqueId;
        string? original = createdPlacement ? ReadFullDrawingView(view) : null;
        // All other views compare a plain full reading each time.
        return FreezeSingle(view, current => original is null
            ? ReadFullDrawingView(current)
            : NativeDrawingPlacementState.ForComparison(
                original, ReadFullDrawingView(current),
                DrawingPlacementParameters));
    }

    private Observation FreezeSingle(Element element, Func<Element, string> read) =>
        FreezeSingle<Element>(element, read);

    private Observation FreezeSingle<TExpected>(
        Element element, Func<Element, string> read) where TExpected : Element
    {
        // Freezes the element once. The observation's check then compares that frozen string with
        // a fresh read of the same element object through the same reader.
        ProtectedState state = Freeze(element, read);
        return new Observation(
            new HashSet<long> { state.Id },
            () => state.State == state.Read(element),
            () => new[] { state },
            [state],
            null, null);
    }
}
