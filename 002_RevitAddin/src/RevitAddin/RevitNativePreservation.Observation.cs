/*
 * Captures JSON fingerprints of Revit elements before a prepared write, so later checks can tell
 * whether protected native state changed. Root facts cover project information and site location,
 * plus the active project location and both base points when the survey frame is written. Each
 * root is serialized twice: once leniently, with writable facets blanked, and once strictly. The
 * metadata paths record each element's id, UniqueId and metadata string, then reread and compare
 * those strings. ReadMetadata picks a serializer by element kind, and the level helpers add
 * per-view datum and section-crop states.
 */
namespace RevitAddin;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

internal sealed partial class RevitNativePreservation
{
    /// <summary>Obtains and owns the complete protected set before a prepared write begins.</summary>
    internal Observation CaptureRootFacts(bool writesSurveyFrame)
    {
        // OwnerIdentityCurrent indexes `original` by position, so this order must stay fixed. The
        // two-root variant is only read at indexes 0 and 1, because the survey clause
        // short-circuits when writesSurveyFrame is false.
        Element[] roots = writesSurveyFrame
            ? [_document.ProjectInformation, _document.SiteLocation, _document.ActiveProjectLocation,
               BasePoint.GetProjectBasePoint(_document), BasePoint.GetSurveyPoint(_document)]
            : [_document.ProjectInformation, _document.SiteLocation];
        // These are the shared root parameters that already exist before the write. In the lenient
        // snapshot, root parameters outside this set are filtered out, so one added by the write
        // does not count as a change.
        HashSet<Guid> existingParameters = _document.ProjectInformation.Parameters.Cast<Parameter>()
            .Where(parameter => parameter.IsShared && RevitIfcPsetParameters.IsRootParameter(
                parameter.Definition.Name)).Select(parameter => parameter.GUID).ToHashSet();
        // Place name and time zone become writable only for a survey-frame write in a document
        // that has a geo coordinate system; otherwise they stay in the lenient snapshot.
        bool allowGisSiteDerived = writesSurveyFrame && RevitSurveyFrame.HasGeoCoordinateSystem(_document);
        // Only the stamp schema is handed to ReadStorage as writable; storage under other schemas
        // stays part of the compared state.
        HashSet<Guid> writableSchemas = new() { RevitProjectInformation.StampSchemaGuid };
        // The baseline uses writable: true, so the project information name, latitude and
        // longitude are blanked, and root parameters are flagged writable for ParameterState.
        ProtectedState[] original = roots.Select(
            element => Freeze(element, element => RootFactState(element,
                writableSchemas, existingParameters, writable: true, allowGisSiteDerived))).ToArray();
        // The id set, identity check, strict reader and lenient baseline are handed over together,
        // so the Observation owns the whole protected set before any write starts.
        return new Observation(
            original.Select(state => state.Id).ToHashSet(), OwnerIdentityCurrent,
            GetProtected, original);

        // Identity is checked by position. For example, if SiteLocation now resolves to an element
        // with a different id than original[1], the check returns false even if every state
        // matches.
        bool OwnerIdentityCurrent() => _document.ProjectInformation.Id.Value == original[0].Id &&
            original[1].Id == _document.SiteLocation.Id.Value &&
            (!writesSurveyFrame || (original[2].Id ==
                _document.ActiveProjectLocation.Id.Value && original[3].Id ==
                BasePoint.GetProjectBasePoint(_document).Id.Value && original[4].Id ==
                BasePoint.GetSurveyPoint(_document).Id.Value));

        // Rereads the roots captured at call time with writable: false, giving a strict snapshot
        // that includes names, latitude, longitude and project location coordinates.
        IReadOnlyList<ProtectedState> GetProtected() => roots.Select(
            element => Freeze(element, element => RootFactState(element,
                writableSchemas, existingParameters, writable: false, allowGisSiteDerived))).ToArray();
    }

    /// <summary>Owns native source-derived root facts, including identifiers protected by a route.
    /// SiteLocation's GIS/latitude/longitude root is a native writer's reconstructable field;
    /// survey's own clearance-based and declared guard evidence still participate.</summary>
    private static string RootFactState(Element element, IReadOnlySet<Guid> schemas,
        IReadOnlySet<Guid> existingParameters, bool writable, bool allowGisSiteDerived)
    {
        // With writable set, ProjectInfo records a null name, so renaming project information is
        // not a difference; every other element keeps its Name.
        string type = element.GetType().FullName!, uniqueId = element.UniqueId, state =
            writable && element is ProjectInfo ? null! : element.Name;
        bool pinned = element.Pinned;
        long group = element.GroupId.Value; int workset = element.WorksetId.IntegerValue;
        // Parameters are sorted by Id so that repeated reads serialize in the same order. The
        // writable flag reaches ParameterState only in lenient reads, for root parameters, the
        // fixed built-in id and base point coordinate parameters.
        object[] parameters = element.Parameters.Cast<Parameter>().OrderBy(p => p.Id.Value).Where(
                parameter => !writable || !IsRootParameter(parameter) ||
                    existingParameters.Contains(parameter.GUID))
            .Select(parameter => ParameterState(parameter, writable &&
                (IsRootParameter(parameter) ||
                parameter.Id.Value == -1006317L ||
                element is BasePoint && RevitSurveyFrame.IsCoordinateParameter(parameter))))
            .ToArray();
        // Coordinates are recorded only in the strict read and only for a ProjectLocation;
        // otherwise they are null.
        double[] coordinates = writable || element is not ProjectLocation location ? null!
            : RevitSurveyFrame.PositionValues(location);
        bool? clipped = element is BasePoint basePoint ? basePoint.Clipped : null;
        object[] storage = RevitNativeMetadataState.ReadStorage(element, schemas, false);
        // The coordinate system id and definition are always kept, so a geo-system change shows
        // even in lenient reads. For example, writable with allowGisSiteDerived false records
        // place and time zone but a null latitude and longitude.
        var site = element is not SiteLocation siteLocation ? null : new
        {
            latitude = writable ? null : (double?)siteLocation.Latitude,
            longitude = writable ? null : (double?)siteLocation.Longitude,
            place = writable && allowGisSiteDerived ? null : siteLocation.PlaceName,
            timeZone = writable && allowGisSiteDerived ? null : (double?)siteLocation.TimeZone,
            id = siteLocation.GeoCoordinateSystemId,
            definition = siteLocation.GeoCoordinateSystemDefinition
        };
        // The comparison is by string equality, so the member order declared here fixes the JSON
        // key order for every read.
        return JsonSerializer.Serialize(new
        { type, uniqueId, state, pinned, group, workset, parameters, coordinates, clipped,
            storage, site });
    }

    /// <summary>Obtains and owns metadata-only preservation facts for bulk model graphs.</summary>
    internal Observation CaptureMetadataObservation(
        System.Collections.Generic.IEnumerable<Element> elements,
        IReadOnlySet<Guid> writableSchemas,
        IReadOnlySet<Guid>? writableParameters = null,
        IReadOnlySet<long>? writableBuiltins = null)
    {
        // DistinctBy keeps the first element for each id, so a repeated element yields one row
        // rather than duplicate rows and duplicate ProtectedStates.
        var uniqueElements = elements.DistinctBy(element => element.Id.Value).ToArray();
        (long Id, string UniqueId, string State)[] rows = uniqueElements.Select(element =>
        {
            // Runs for each element in the same pass that reads its metadata, before the row is
            // built.
            CaptureDestructiveFreshness(element);
            return (element.Id.Value, element.UniqueId,
                ReadMetadata(element, writableSchemas, writableParameters, writableBuiltins));
        }).ToArray();
        // The identity check passes only if every row still resolves, keeps its UniqueId and
        // rereads to an identical metadata string. The third argument supplies a full cached read,
        // and the fourth pairs each row with its reader and captured state.
        var observation = new Observation(
            rows.Select(row => row.Id).ToHashSet(),
            () => rows.All(row =>
            {
                // A deleted element resolves to null, and the null test below makes the whole
                // check fail.
                Element current = _document.GetElement(new ElementId(row.Id));
                return current is not null && current.UniqueId == row.UniqueId &&
                    ReadMetadata(current, writableSchemas, writableParameters,
                        writableBuiltins) == row.State;
            }),
            () => rows.Select(row => Freeze(
                    _document.GetElement(new ElementId(row.Id)), ReadFullCached)).ToArray(),
            rows.Select(row => new ProtectedState(
                row.Id, row.UniqueId, element => ReadMetadata(element, writableSchemas,
                    writableParameters, writableBuiltins), row.State)).ToArray());
        // Null or empty writable sets return the plain observation; dependency tracking is added
        // only when some parameter or built-in id was declared writable.
        return writableParameters?.Count > 0 || writableBuiltins?.Count > 0
            ? WithMetadataDependencies(observation, uniqueElements)
            : observation;
    }

    /// <summary>Owns only a declared metadata route's bounded, source-derived writable surface.
    /// An explicitly authorized IFC integration parameter may change its labeled material value;
    /// generic user properties on the same element remain protected.
    /// The complete broad profile remains the authority for every roof/wall/room/opening caller.</summary>
    internal RevitNativeEffectContract CaptureMetadata(
        System.Collections.Generic.IEnumerable<Element> elements,
        IReadOnlySet<Guid> writableSchemas,
        IReadOnlySet<Guid>? writableParameters = null)
    {
        (long Id, string UniqueId, string State)[] observations = elements.Select(element =>
        {
            // Unlike CaptureMetadataObservation, elements are not deduplicated here, and no
            // writable built-ins are passed, so every built-in parameter stays protected.
            CaptureDestructiveFreshness(element);
            return (element.Id.Value, element.UniqueId,
                ReadMetadata(element, writableSchemas, writableParameters));
        }).ToArray();
        // The check returns null when nothing changed, and otherwise a message naming the first
        // row that failed.
        return new RevitNativeEffectContract(
            "declared metadata properties", new HashSet<long>(),
            observations.Select(row => row.Id).ToHashSet(), new HashSet<long>(),
            () => observations.Select(row =>
            {
                // When no row fails, FirstOrDefault yields a default tuple whose row.UniqueId is
                // null, which the pattern below treats as success. For example, if element 42 was
                // deleted, its row is returned and the message cites 42.
                Element? current = _document.GetElement(new ElementId(row.Id));
                return (row, current);
            }).FirstOrDefault(result => result.current is null ||
                result.current.UniqueId != result.row.UniqueId ||
                ReadMetadata(result.current, writableSchemas, writableParameters) != result.row.State)
            is var (failedRow, _) && failedRow.UniqueId is not null
                ? $"A metadata writer changed a protected native property or undeclared schema of element {failedRow.Id}."
                : null);
    }

    /// <summary>Bounds interface/type/property/schema metadata without charging bulky geometry.</summary>
    internal string ReadMetadata(Element element, IReadOnlySet<Guid> schemas,
        IReadOnlySet<Guid>? parameters = null,
        IReadOnlySet<long>? writableBuiltins = null)
    {
        // DataStorage and ProjectInfo use a flat shape of type, sorted parameters and storage. A
        // parameter is writable if it is shared with a listed GUID, or if its id is a listed
        // built-in, since && binds tighter than ||.
        if (element is DataStorage or ProjectInfo)
            return JsonSerializer.Serialize(new
            {
                type = element.GetType().FullName,
                parameters = element.Parameters.Cast<Parameter>().OrderBy(p => p.Id.Value).Select(
                    parameter => ParameterState(parameter,
                        parameter.IsShared && parameters?.Contains(parameter.GUID) == true ||
                        writableBuiltins?.Contains(parameter.Id.Value) == true)).ToArray(),
                storage = RevitNativeMetadataState.ReadStorage(element, schemas, false)
            });
        // Types are serialized by TypeState, which ignores the parameter and built-in sets.
        if (element is ElementType type) return TypeState(type, schemas, false);
        // An element without a profile throws rather than yielding a partial string that could
        // compare equal by accident.
        if (!HasElementMetadataProfile(element))
            throw new InvalidOperationException("No native metadata preservation profile.");
        // A metadata route owns only its declared authority; a broad whole-model contract
        // still treats these as protected native surfaces. Both share this recursursive comparison.
        return Read(element, [], schemas, parameters, writableBuiltins);
    }

    /// <summary>
    /// Reads the dimension with the RouteReferences field and no writable parameters.
    /// </summary>
    internal string ReadDimensionFollowingItsReferences(Dimension dimension,
        IReadOnlySet<Guid> schemas) =>
        Read(dimension, [ElementField.RouteReferences], schemas, null);

    internal static bool HasElementMetadataProfile(Element element) =>
        element is Level or ViewPlan || KnownProfile(element);

    /// <summary>
    /// True only when wall coverings are requested and the integration parameter is named after a
    /// duct-system evidence property.
    /// </summary>
    private static bool SystemEvidenceCarrier(Parameter parameter, IReadOnlyCollection<ElementField> fields)
        => fields.Contains(ElementField.WallCoverings) &&
            RevitIfcPsetParameters.IsIntegrationParameter(parameter) &&
            EvidencePsets.DuctSystem.Properties.Any(property =>
                property.RevitParameter == parameter.Definition.Name);

    /// <summary>
    /// The first group requires an integration parameter matched to a requested field; the door
    /// hand and facing flip parameters pass whenever any field is requested. The second group,
    /// under wall coverings, admits shared covering stamps or integration parameters from the
    /// listed evidence and stamp sets.
    /// </summary>
    private static bool AuthorizedIntegrationParameter(
        Parameter parameter, IReadOnlyCollection<ElementField> fields) =>
        (RevitIfcPsetParameters.IsIntegrationParameter(parameter) &&
            ((fields.Contains(ElementField.FireRating) &&
                parameter.Definition.Name.Contains("FireRating", StringComparison.Ordinal)) ||
            (fields.Contains(ElementField.SourceWallAssemblySpec) &&
                SourceWallAssemblySpec.IsMetadataParameter(parameter.Definition.Name)) ||
            (fields.Contains(ElementField.StairRecognizedAccessKind) &&
                parameter.Definition.Name == "IfcTag") ||
            ColumnIfcCarrierPlan.Released(fields).Contains(parameter.Definition.Name) ||
            (fields.Contains(ElementField.WallCoverings) &&
                parameter.Definition.Name is "FennoRa_FloorStructuralRole" or
                    "FennoRa_WallStructuralUsage" or "FennoRa_SiteRole") ||
            (fields.Contains(ElementField.DwellingUnitAccessibility) &&
                parameter.Definition.Name == "FennoRa_DwellingUnitAccessibility") ||
            (fields.Count > 0 && (parameter.Definition.Name is "FennoRa_DoorHandFlipped" or
                "FennoRa_DoorFacingFlipped")))) ||
        (fields.Contains(ElementField.WallCoverings) &&
            (parameter.IsShared && RevitWallHostedCoveringCreator.StampParameters.Contains(parameter.Definition.Name) ||
            (RevitIfcPsetParameters.IsIntegrationParameter(parameter) &&
                (RevitImportPlaceholderCreator.EvidenceParameters.Contains(parameter.Definition.Name) ||
                WallIfcCarrierPlan.StampedParameters.Contains(parameter.Definition.Name) ||
                EvidencePsets.Parameters.Contains(parameter.Definition.Name) ||
                RevitOpeningCreator.StampParameters.Contains(parameter.Definition.Name)))));

    /// <summary>Adds the typed paint and multistory-stairs states owned by their callers.</summary>
    private static string WithKindState(Element element, string state)
    {
        // Either state may be null when the element has no paint or multistory stairs facet.
        object? paint = PaintState(element), stairs = MultistoryStairsState(element);
        // The string is returned untouched when there is nothing to add; it is parsed and
        // reserialized only when a key is appended.
        if (paint is null && stairs is null) return state;
        JsonObject value = JsonNode.Parse(state)!.AsObject();
        if (paint is not null) value["paint"] = JsonSerializer.SerializeToNode(paint);
        if (stairs is not null) value["multistoryStairs"] = JsonSerializer.SerializeToNode(stairs);
        return value.ToJsonString();
    }

    /// <summary>Owns a bounded bring-into-view neighbor without forcing an unrelated legacy
    /// field's ownership lookup. Constructed/unknown or dimension neighbors remain header-fail-closed.</summary>
    private string ReadObservedNeighbor(Element element) =>
        element is not ElementType &&
            (!HasElementMetadataProfile(element) || element is Dimension)
        ? Read(element, [], new HashSet<Guid>(), null, null, false, false, null, false, null,
            null, null, true)
        : ReadFull(element);

    private object LevelState(Level level, bool normalizeElevation)
    {
        // Elevation is computed once and passed to every view, so origin and crop containment use
        // the same value even when the field itself is nulled.
        double elevation = RevitLevelElevation.ProjectFeet(level);
        // ReadLevelView returns null for views where the level is neither visible nor cropped, and
        // OfType drops those entries.
        return new
        {
            elevation = normalizeElevation ? null : (double?)elevation,
            views = OverridableViews().Select(view => ReadLevelView(level, view,
                normalizeElevation, elevation)).OfType<object>().ToArray()
        };
    }

    internal static object? ReadLevelView(Level level, View view,
        bool normalizeElevation, double elevation)
    {
        // With normalization, curves and datum ends are expressed against the level's own
        // elevation; otherwise the origin is zero.
        double origin = normalizeElevation ? elevation : 0;
        bool visible = level.CanBeVisibleInView(view);
        // A crop is sought only when normalizing; otherwise it stays null, so only visible views
        // are recorded.
        BoundingBoxXYZ crop = normalizeElevation ? UprightSectionCrop(view) : null;
        // A view showing neither the datum nor an upright section crop contributes nothing.
        if (!visible && crop is null) return null;
        // The datum block is null when the level is not visible but a crop still exists, so the
        // crop alone is recorded.
        var baseline = !visible ? null : new
        {
            view = view.UniqueId,
            start = level.GetDatumExtentTypeInView(DatumEnds.End0, view).ToString(),
            end = level.GetDatumExtentTypeInView(DatumEnds.End1, view).ToString(),
            startVisible = level.IsBubbleVisibleInView(DatumEnds.End0, view),
            endVisible = level.IsBubbleVisibleInView(DatumEnds.End1, view),
            start2D = DatumEndState(level, DatumEnds.End0, view, origin),
            end2D = DatumEndState(level, DatumEnds.End1, view, origin),
            model = level.GetCurvesInView(DatumExtentType.Model, view)
                .Select(curve => NormalizeSourceElevation(curve, origin)).ToArray(),
            viewSpecific = level.GetCurvesInView(DatumExtentType.ViewSpecific, view)
                .Select(curve => NormalizeSourceElevation(curve, origin)).ToArray()
        };
        // Without a crop, the plain datum state is the whole entry for this view.
        if (crop is null) return baseline;
        // Bound the physical datum element's crop.
        Transform transform = crop.Transform;
        // inside compares the elevation with the crop's transformed minimum and maximum Z.
        // For example, a crop spanning Z 0 to 30 with an elevation of 12 gives true.
        return new
        {
            view = view.UniqueId,
            crop = new
            {
                bottom = transform.OfPoint(crop.Min).Z,
                top = transform.OfPoint(crop.Max).Z,
                min = Point(crop.Min),
                max = Point(crop.Max),
                transformOrigin = Point(transform.Origin),
                transformX = Point(transform.BasisX),
                transformY = Point(transform.BasisY),
                transformZ = Point(transform.BasisZ)
            },
            inside = elevation >= transform.OfPoint(crop.Min).Z &&
                elevation <= transform.OfPoint(crop.Max).Z,
            datum = baseline
        };
    }

    private static BoundingBoxXYZ UprightSectionCrop(View view)
    {
        // Only section views with an active crop box whose Y axis is almost world Z, meaning
        // upright sections, qualify for a crop.
        if (view is not ViewSection { ViewType: ViewType.Section, CropBoxActive: true } ||
            view.CropBox is not { Transform.BasisY: { } basis } crop ||
            !basis.IsAlmostEqualTo(XYZ.BasisZ)) return null;
        using ViewCropRegionShapeManager shape = view.GetCropRegionShapeManager();
        // A non-rectangular (shape set) or split crop returns null, so the level view is not given
        // a crop for it.
        return shape.ShapeSet || shape.Split ? null : crop;
    }
}
