using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Places a component family command as one <c>FamilyInstance</c> of a loaded family's type, on its
/// level or on a wall/ceiling host, at the declared point with the declared rotation, and reads back or
/// updates the live instance.
///
/// Symbol selection goes through <see cref="HostTypeResolution"/> and
/// <see cref="ComponentSymbolResolution"/>: an ambiguous family or type suspends for user input, a
/// family that is not loaded is reported and deferred.
/// </summary>
public sealed class RevitFamilyCreator
{
    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    private readonly LibrarySubstitutes? _librarySubstitutes;
    private readonly HostTypePicks? _hostTypePicks;

    /// <summary>The document the creator writes to and reads from.</summary>
    private Document? _activeDocument;

    /// <summary>The noun used in transaction names and in-place write reports.</summary>
    private const string Noun = "Family";

    /// <summary>The kind named in size reports.</summary>
    private const string Kind = "component";

    /// <summary>One family type's measured plan bounds, memoized per type within one document.</summary>
    private readonly Dictionary<string, double[]?> _measuredPlanBounds = new(StringComparer.Ordinal);

    /// <summary>One family type's measured body, memoized per type within one document.</summary>
    private readonly Dictionary<string, double[]?> _measuredBodies = new(StringComparer.Ordinal);

    /// <param name="log">The creator's logger.</param>
    /// <param name="inapplicableIntents">The sink inapplicable intents are reported into. <c>null</c> in tests.</param>
    /// <param name="librarySubstitutes">The record of library substitutions; <c>null</c> in tests.</param>
    /// <param name="hostTypePicks">The record of placed type picks; <c>null</c> in tests.</param>
    public RevitFamilyCreator(ILogger log,
        IInapplicableIntentSink? inapplicableIntents = null,
        LibrarySubstitutes? librarySubstitutes = null,
        HostTypePicks? hostTypePicks = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
        _librarySubstitutes = librarySubstitutes;
        _hostTypePicks = hostTypePicks;
    }

    /// <summary>
    /// Retarget the creator at a document. Null when nothing is open.
    /// </summary>
    public void SetActiveDocument(Document? document)
    {
        // Switching documents, or closing to null, drops every memoized measurement taken in the
        // previous document.
        _activeDocument = document;
        // Measurements belong to one document: nothing measured survives a switch.
        _measuredPlanBounds.Clear();
        _measuredBodies.Clear();
    }

    /// <summary>
    /// Apply a <c>create_family</c> command as one undoable transaction. Defers when no document is
    /// open or when the declared host is not resolved yet; holds out hosts that are not walls or
    /// ceilings and family types that cannot use the host. Without a host, the family is placed on
    /// its level.
    /// </summary>
    public CreateResult CreateFamily(
        CreateFamilyCommand command,
        Func<string, long?>? hostResolver = null
    )
    {
        ArgumentNullException.ThrowIfNull(command);

        Document? doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning(
                "forward apply: no active document; deferring family {Family}",
                command.SourceName
            );
            return CreateResult.Deferred;
        }

        Level? level = RevitCreatorSupport.ResolveNearestLevel(
            doc,
            command.LevelElevationMeters,
            command.LevelName
        );
        if (level is null)
        {
            _log.Warning(
                "forward apply: no Level in document; skipping family {Family}",
                command.SourceName
            );
            return CreateResult.Failed;
        }

        Element? host = null;
        if (command.HostId is not null)
        {
            long? resolved = hostResolver?.Invoke(command.HostId);
            // A resolved id whose element no longer exists also defers, just as an unresolved id
            // does.
            host = resolved is { } id ? doc.GetElement(new ElementId(id)) : null;
            if (host is null)
            {
                _log.Warning(
                    "forward apply: family {Family} waits for its host {Host}",
                    command.SourceName,
                    command.HostId
                );
                return CreateResult.Deferred;
            }
        }

        // The host kind is checked before type selection, so a wrong host is held out even when
        // the type would resolve.
        if (host is not null and not (Wall or Ceiling))
        {
            return CreateResult.HeldOutWith(
                new InapplicableIntent(
                    command.SourceName,
                    "create",
                    command.HostId,
                    host.GetType().Name,
                    "The selected family host must be a wall or ceiling; choose a wall or ceiling reference.",
                    "high"
                )
            );
        }
        var hostObject = host as HostObject;

        // An ambiguous family or type suspends for user input; a family that is not loaded is
        // reported and deferred.
        ComponentSymbolChoice<CategorizedSymbol> choice = Choose(doc, command);
        if (choice.AmbiguousFamilies.Count > 0)
        {
            _log.Warning(
                "forward apply: type '{Type}' belongs to several loaded families and {Family} names none; suspending pending user input",
                command.FamilyTypeName!.Value,
                command.SourceName
            );
            _inapplicableIntents?.Report(
                ComponentSymbolResolution.AmbiguousTypeIntent(
                    command.SourceName,
                    command.FamilyTypeName,
                    choice.AmbiguousFamilies
                )
            );
            return CreateResult.DeferredNeedsUserInput;
        }
        if (choice.AmbiguousTypes.Count > 0)
        {
            _log.Warning(
                "forward apply: family '{FamilyName}' has several types and {Family} names none; suspending pending user input",
                command.Family!.Value,
                command.SourceName
            );
            _inapplicableIntents?.Report(
                ComponentSymbolResolution.AmbiguousFamilyTypesIntent(
                    command.SourceName,
                    command.Family!,
                    choice.AmbiguousTypes
                )
            );
            return CreateResult.DeferredNeedsUserInput;
        }
        FamilySymbol? symbol = SymbolOf(doc, choice);
        if (symbol is null)
        {
            // Tells a family that is loaded but lacks the named type apart from a family that is
            // not loaded at all. An empty family name counts as not loaded.
            bool familyIsLoaded =
                !command.Family!.IsEmpty
                && RevitCreatorSupport
                    .FamilySymbolsOf(doc)
                    .Any(s => s.Family!.Name == command.Family.Value);
            (CreateResult result, InapplicableIntent? missIntent) = ComponentSymbolResolution.Missing(
                command,
                familyIsLoaded
            );
            _log.Warning(
                "forward apply: family '{FamilyName}' type '{Type}' not loaded for {Family}; deferring",
                command.Family!.Value,
                command.FamilyTypeName!.Value,
                command.SourceName
            );
            if (missIntent is not null)
            {
                _inapplicableIntents?.Report(missIntent);
            }
            return result;
        }
        if (hostObject is not null)
        {
            string? family = RevitFamilyParams.HostOf(symbol.Family!);
            string expectedHost = hostObject is Ceiling ? "ceiling" : "wall";
            // A face-hosted family is accepted on either a wall or a ceiling.
            if (family != expectedHost && family != "face")
            {
                return CreateResult.HeldOutWith(
                    new InapplicableIntent(
                        command.SourceName,
                        "create",
                        command.HostId,
                        (family ?? "level"),
                        $"The selected family cannot use a {expectedHost} host.",
                        "high"
                    )
                );
            }
        }
        string context = $"component {command.SourceName}";
        // Size resolution runs outside the placement transaction; the mint it plans is
        // carried out inside it.
        RevitCreatorSupport.PendingSymbolMint? pendingMint;
        // With no declared size this is the chosen symbol itself. A pending mint is only planned
        // here, not created.
        FamilySymbol? sizedByDims = ResolveSize(
            doc,
            command,
            symbol,
            context,
            out pendingMint
        );

        // Only the family's placement reaches Revit: position, type and optional sizes.
        PointXY position = new(command.LocationXMeters, command.LocationYMeters);
        LevelRelativeZ height = new(command.LocationZMeters);
        // A local function, so each call projects again against the level rather than reusing one
        // stored point.
        XYZ Anchor() => ProjectPoint(new PointXYZ(position.X, position.Y, height.Meters), level);
        // Path endpoints project once each; nothing interpolates between them.
        XYZ? curveStart = null,
            curveEnd = null;
        // A path needs both endpoints. With only one of them the command falls back to a point
        // placement.
        if (command.PathStart is { } pathStart && command.PathEnd is { } pathEnd)
        {
            curveStart = ProjectPoint(pathStart, level);
            curveEnd = ProjectPoint(pathEnd, level);
            // A degenerate path is refused before any transaction opens, because Line.CreateBound
            // needs distinct endpoints.
            if (curveStart.DistanceTo(curveEnd) <= 1e-4)
            {
                _log.Warning(
                    "forward apply: family {Family} path is shorter than 1e-4 ft; skipping",
                    command.SourceName
                );
                return CreateResult.Failed;
            }
        }
        try
        {
            FamilyInstance placed;
            InapplicableIntent? bodyIntent = null;
            bool bodyDefaulted = false;
            using (Transaction t = RevitDocumentWriteGuard.NewTransaction(
                doc,
                FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName)))
            {
                t.Start();
                // Placement warnings are handled by the creator's own reporting, so they are
                // suppressed inside the transaction rather than shown.
                FailureHandlingOptions failureHandlingOptions = t.GetFailureHandlingOptions();
                failureHandlingOptions.SetFailuresPreprocessor(
                    new RevitCreatorSupport.SuppressApplyFailures()
                );
                // A rollback clears its failures, so suppressed warnings from a held-out placement
                // do not resurface.
                failureHandlingOptions.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(failureHandlingOptions);
                // The sized duplicate is minted before the instance exists, inside the
                // placement transaction.
                bool wasActive = sizedByDims!.IsActive;
                FamilySymbol symbolToUse = RevitCreatorSupport.MintAndActivate(
                    doc, sizedByDims, pendingMint, SizeReportedAfterCommit(command), _log, context
                );
                InapplicableIntent? placementFinding = LibraryPlacementFinding(
                    command,
                    symbolToUse,
                    geometryChanged: !wasActive || symbolToUse.Id != sizedByDims.Id
                );
                if (placementFinding is not null)
                {
                    _log.Warning(
                        "forward apply: {Name} held for the picked family's plan bounds {Bounds}",
                        command.SourceName,
                        placementFinding.Actual
                    );
                    // Returning before Commit leaves the transaction uncommitted, and disposing it
                    // rolls back the placement and any type minted above, so a held-out command
                    // leaves nothing in the model.
                    return CreateResult.HeldOutWith(placementFinding);
                }
                // A path places a curve-following instance; otherwise a point placement.
                if (curveStart is not null && curveEnd is not null)
                {
                    Line path = Line.CreateBound(curveStart, curveEnd);
                    placed = hostObject is null
                        ? PlaceCurveOnLevel(doc, symbolToUse, level, path)
                        : RevitFamilyHostPlacement.PlaceCurve(
                            doc, symbolToUse, hostObject, level, path);
                }
                else
                {
                    placed = hostObject is null
                        ? PlaceOnLevel(doc, symbolToUse, level, position, height)
                        : RevitFamilyHostPlacement.Place(
                            doc, symbolToUse, hostObject, level,
                            Anchor(), command.RotationZRadians);
                }
                // Parameters go on before any body measurement or mirroring, because they can
                // change the body being measured. Their outcome is reported only after the commit.
                RevitFamilyInstanceParams.ApplyOutcome lastApply = RevitFamilyInstanceParams.Apply(
                    placed,
                    command.InstanceParameters,
                    command.SourceName
                );
                if (!command.HasPath && (command.PhysicalBounds is not null || command.DrawingPlanBounds is not null))
                {
                    // The body is measured before mirroring and rotation are applied.
                    doc.Regenerate();
                    bodyIntent = RevitFamilyBodyMeasurement.ComparePlacement(placed, command);
                    if (bodyIntent?.Field == "create")
                    {
                        // Only a finding on the "create" field holds the placement out, rolled
                        // back like above. Other body findings are kept and reported after the
                        // commit.
                        return CreateResult.HeldOutWith(bodyIntent);
                    }
                }
                else if (
                    !command.HasPath
                    && hostObject is null
                )
                {
                    // Only unhosted point placements without declared bounds measure a body here.
                    // This checks that the body does not fall below the level.
                    double[]? uncheckedBody = UnstatedBody(
                        doc,
                        symbolToUse,
                        placed,
                        command.InstanceParameters is { Count: > 0 }
                    );
                    if (uncheckedBody is not null)
                    {
                        bodyDefaulted = true;
                        bodyIntent = FamilyBodyPlacement.BelowLevel(command, uncheckedBody);
                    }
                }
                if (!command.HasPath)
                {
                    if (hostObject is null)
                    {
                        if (command.Mirrored)
                        {
                            // Regenerate so HandOrientation reflects the placed instance and its
                            // parameters before it defines the mirror plane.
                            doc.Regenerate();
                            // Mirror runs before rotation, about a plane through the anchor whose
                            // normal is the hand direction. The false argument mirrors in place
                            // instead of keeping a copy.
                            ElementTransformUtils.MirrorElements(
                                doc,
                                [placed.Id],
                                Plane.CreateByNormalAndOrigin(placed.HandOrientation, Anchor()),
                                false
                            );
                        }
                        // Rotations within 1e-9 rad of zero are skipped. The axis is vertical
                        // through the anchor, so the instance turns about its own insertion point.
                        if (Math.Abs(command.RotationZRadians) > 1e-9)
                        {
                            XYZ axisPoint = Anchor();
                            ElementTransformUtils.RotateElement(
                                doc,
                                placed.Id,
                                Line.CreateBound(axisPoint, axisPoint + XYZ.BasisZ),
                                command.RotationZRadians
                            );
                        }
                    }
                    else
                    {
                        // Hosted instances are oriented by the host placement, which applies
                        // mirror and rotation relative to the host face.
                        RevitFamilyHostPlacement.Orient(
                            doc,
                            placed,
                            symbolToUse,
                            command.RotationZRadians,
                            command.Mirrored,
                            Anchor
                        );
                    }
                }
                // The declared stamps ride the same transaction as the placement: all or
                // nothing together.
                EvidenceStampPlan? evidence = command.EvidenceStamps;
                if (evidence is not null)
                {
                    RevitEvidenceStamps.WriteWhole(
                        doc,
                        placed,
                        evidence,
                        command.SourceName,
                        _inapplicableIntents
                    );
                }
                TransactionStatus status = t.Commit();
                if (status != TransactionStatus.Committed)
                {
                    _log.Warning(
                        "forward apply: family {Family} not committed (status={Status})",
                        command.SourceName,
                        status
                    );
                    return CreateResult.Failed;
                }
                // The parameter outcome is reported only once the commit has succeeded, so a
                // rolled-back write reports nothing.
                RevitFamilyInstanceParams.ReportOutcome(
                    _inapplicableIntents,
                    command.SourceName,
                    lastApply
                );
            }
            // Body findings are reported only after a successful commit. A clean result is
            // reported only when bounds were declared or a body was measured without them, so the
            // other commands leave the field untouched.
            if (bodyIntent is not null)
            {
                _inapplicableIntents?.Report(bodyIntent);
            }
            else if (
                bodyDefaulted
                || command.PhysicalBounds is not null
                || command.DrawingPlanBounds is not null
            )
            {
                _inapplicableIntents?.ReportClean(command.SourceName, "family_body_bounds");
            }
            _inapplicableIntents?.ReportClean(command.SourceName, "family_type");
            // placed.Symbol is the type actually used, which may be a sized mint rather than the
            // chosen type.
            ReportSize(command, placed.Symbol!);
            _hostTypePicks?.Placed(
                command,
                command.Authority,
                placed.Symbol.Family!.Name,
                placed.Symbol.Name,
                IsFennoRaMint(placed.Symbol),
                placed.Id.Value
            );
            return CreateResult.Ok(placed.Id.Value);
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside the using block, including the elevation refusals from
            // PlaceOnLevel and PlaceCurveOnLevel, arrive here after disposal has rolled the
            // transaction back.
            _log.Error(
                ex,
                "forward apply: family placement failed for {Family} (type={Type})",
                command.SourceName,
                command.FamilyTypeName!.Value
            );
            return CreateResult.Failed;
        }
    }

    /// <summary>
    /// The measured body of a level- or work-plane-based placement, memoized per type unless
    /// instance parameters were applied; null for other placement types or when it cannot be measured.
    /// </summary>
    private double[]? UnstatedBody(
        Document doc,
        FamilySymbol placed,
        FamilyInstance instance,
        bool hasInstanceParams = false
    )
    {
        FamilyPlacementType placementType = placed.Family!.FamilyPlacementType;
        if (
            placementType is not (FamilyPlacementType.OneLevelBased or FamilyPlacementType.WorkPlaneBased)
        )
        {
            return null;
        }
        // Instance parameters can reshape this one instance, so its body is measured fresh and
        // kept out of the per-type cache.
        if (hasInstanceParams)
        {
            doc.Regenerate();
            try
            {
                return RevitFamilyBodyMeasurement.BoundsAtLocation(instance);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
            {
                _log.Information(
                    "forward apply: {Family} / {Type} body not measured: {Reason}",
                    placed.Family!.Name,
                    placed.Name,
                    ex.Message
                );
                return null;
            }
        }
        // Without instance parameters every instance of a type has the same body, so one
        // measurement per type serves later placements. A failed measurement is cached as null.
        if (!_measuredBodies.TryGetValue(placed.UniqueId, out double[]? body))
        {
            doc.Regenerate();
            try
            {
                body = RevitFamilyBodyMeasurement.BoundsAtLocation(instance);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
            {
                _log.Information(
                    "forward apply: {Family} / {Type} body not measured: {Reason}",
                    placed.Family!.Name,
                    placed.Name,
                    ex.Message
                );
                body = null;
            }
            _measuredBodies.Add(placed.UniqueId, body);
        }
        return body;
    }

    /// <summary>
    /// The library placement finding (declared plan bounds disagree with the picked type's), or
    /// null: no declared bounds, not a level- or work-plane-based family, or bounds that match.
    /// </summary>
    private InapplicableIntent? LibraryPlacementFinding(
        CreateFamilyCommand command,
        FamilySymbol symbol,
        bool geometryChanged
    )
    {
        if (
            command.LibraryPlacementBounds is not { } declared
            || symbol.Family!.FamilyPlacementType
                is not (FamilyPlacementType.OneLevelBased or FamilyPlacementType.WorkPlaneBased)
        )
        {
            return null;
        }
        // Keyed by the type's UniqueId and cleared on a document switch. A null measurement is
        // cached too, so a type that cannot be measured is not measured again.
        if (!_measuredPlanBounds.TryGetValue(symbol.UniqueId, out double[]? actual))
        {
            // Regenerate only when activation or a mint changed the type's geometry; otherwise the
            // stored geometry is current and the regeneration is skipped.
            if (geometryChanged)
            {
                symbol.Document!.Regenerate();
            }
            actual = RevitFamilyParams.PlanBoundsMeters(symbol);
            _measuredPlanBounds.Add(symbol.UniqueId, actual);
        }
        return actual is null
            ? null
            : FamilyPlanBounds.PlacementFinding(command.SourceName, declared, actual);
    }

    public LiveReadResult ReadLive(
        Document doc,
        Element element,
        CreateFamilyCommand target,
        UpdateContext context,
        Func<string, long?>? hostResolver
    )
    {
        // Anything that is not a family instance cannot be managed by this creator.
        if (element is not FamilyInstance instance)
        {
            return LiveReadResult.Unread(UpdateOutcome.Unmanageable);
        }
        if (!string.IsNullOrEmpty(target.HostId))
        {
            long? resolved = hostResolver?.Invoke(target.HostId!);
            // A declared host that does not resolve to a live element defers the update instead of
            // reading the instance without it.
            if (resolved is not { } hostId || doc.GetElement(new ElementId(hostId)) is null)
            {
                _log.Warning(
                    "forward apply: host '{Host}' for family {Name} not bound; deferring its update",
                    target.HostId,
                    target.SourceName
                );
                return LiveReadResult.Unread(UpdateOutcome.Deferred);
            }
        }
        // The cast to a nullable UpdateContext selects the static overload below; without it this
        // call would bind to this same instance method and recurse.
        return LiveReadResult.Read(ReadLive(doc, instance, target, (UpdateContext?)context, hostResolver));
    }

    /// <summary>
    /// Reads what the placement writes from the live instance: pin, location, category, level, type,
    /// mirror, evidence stamps, host, instance parameters and location line.
    /// </summary>
    public static FamilyLive ReadLive(
        Document doc,
        FamilyInstance instance,
        CreateFamilyCommand target,
        UpdateContext? context = default,
        Func<string, long?>? hostResolver = null
    )
    {
        LiveSymbol? symbol = RevitFamilyParams.ToLiveSymbol(instance.Symbol);
        int liveFamilyTypeCount = DesignTypeCountOf(doc, instance.Symbol!.Family!);
        bool pinned = instance.Pinned;
        PointPlacementLive? location = RevitPointPlacement.Read(instance);
        ReverseFamilyKind category = RevitPointPlacement.CategoryKindOf(instance);
        long? levelId = RevitCreatorSupport.LevelIdOrNull(RevitPointPlacement.LevelOf(instance)?.Id);
        IReadOnlyList<LevelCandidate> levelCandidates = RevitCreatorSupport.LevelCandidatesOf(doc);
        LiveSymbol? typeSource = symbol;
        bool? typeInPlace = DesignTypeInPlace(
            instance,
            ComponentSymbolResolution.HoldsSized(
                typeSource,
                target.Family,
                target.FamilyTypeName,
                target.TypeNameAuthored,
                target.WidthMeters,
                target.DepthMeters,
                liveFamilyTypeCount,
                target.Authority
            ),
            () => SymbolOf(doc, Choose(doc, target))
        );
        bool mirrored = instance.Mirrored;
        int liveMintedDuplicateCount = liveFamilyTypeCount;
        EquatableArray<EvidenceStamp>? stamps = RevitEvidenceStamps.Read(instance, target.EvidenceStamps);
        // Only wall and ceiling hosts are reported. Any other host reads as no host.
        long? liveHostId = instance.Host is Wall or Ceiling
            ? instance.Host.Id.Value
            : null;
        long? wantedHostId = string.IsNullOrEmpty(target.HostId)
            ? null
            : hostResolver?.Invoke(target.HostId!);
        // The previously written host is resolved through the same resolver as the wanted one, so
        // the two ids are comparable.
        long? writtenHostId =
            context?.LastWritten as CreateFamilyCommand is { HostId: { Length: > 0 } } creator
                ? hostResolver?.Invoke(creator.HostId!)
                : null;
        return new FamilyLive(
            pinned,
            location,
            category,
            levelId,
            levelCandidates,
            typeSource,
            typeInPlace,
            mirrored,
            liveMintedDuplicateCount,
            stamps,
            liveHostId,
            wantedHostId,
            writtenHostId,
            RevitFamilyInstanceParams.ReadLive(
                instance,
                target.InstanceParameters,
                (context?.LastWritten as CreateFamilyCommand)?.InstanceParameters
            ),
            RevitLocationLine.Read(instance)
        );
    }

    /// <summary>
    /// Writes the requested <paramref name="fields"/> of a live instance in place and returns whether
    /// all of them now hold the declared values of <paramref name="target"/>.
    /// </summary>
    public bool WriteInPlace(
        Document doc,
        FamilyInstance? instance,
        CreateFamilyCommand target,
        IReadOnlyList<ElementField> fields
    )
    {
        // A work-plane-based family hosted on a wall or ceiling keeps its level in the
        // schedule level parameter; every other family in the family level parameter.
        BuiltInParameter levelParameter =
            instance!.Symbol!.Family!.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased
            && (instance.Host is Wall or Ceiling)
                ? BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM
                : BuiltInParameter.FAMILY_LEVEL_PARAM;
        RevitFamilyInstanceParams.ApplyOutcome? lastApply = null;
        // The && chain stops at the first refused write, so later fields are left as they were.
        // Level, type and parameters are written before the body check because each of them can
        // change the body. MoveTo runs only if every earlier step held.
        bool written =
            (!fields.Contains(ElementField.Level)
                || RevitInPlaceWrite.SetLevel(
                    instance!,
                    levelParameter,
                    RevitCreatorSupport.ResolveNearestLevel(
                        doc,
                        target.LevelElevationMeters,
                        target.LevelName
                    ),
                    "Family",
                    target.SourceName
                ))
            && (!fields.Contains(ElementField.Type) || Retype(doc, instance!, target))
            && (
                !fields.Contains(ElementField.InstanceParameters)
                || WriteInstanceParameters(doc, instance!, target, out lastApply)
            )
            && (
                target.HasPath
                || target.PhysicalBounds is null
                || ExistingBodyRefusal(instance!, target) is null
            )
            && (
                !fields.Contains(ElementField.Mirror)
                || SetMirrored(doc, instance!, target.Mirrored, target.SourceName)
            )
            && (
                !fields.Contains(ElementField.EvidenceStamps)
                || WriteEvidence(doc, instance!, target)
            )
            && (
                !fields.Contains(ElementField.Path)
                || WriteLine(doc, instance!, target)
            )
            && RevitPointPlacement.MoveTo(
                doc,
                instance!,
                DesignPlacement.Of(target),
                fields,
                "Family",
                target.SourceName
            );
        _log.Debug(
            "forward apply: family ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            instance!.Id.Value,
            target.SourceName,
            string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            written ? "written" : "refused"
        );
        // Parameter outcomes are reported only when the whole write chain held.
        if (written && lastApply is { } applied)
        {
            RevitFamilyInstanceParams.ReportOutcome(_inapplicableIntents, target.SourceName, applied);
        }
        if (written && fields.Contains(ElementField.Type))
        {
            ReportSize(target, instance.Symbol!);
            // The return value is ignored. This runs only for its reporting, and it does anything
            // only when drawing plan bounds were declared, since both bounds being null returns
            // early.
            if (target is { HasPath: false, PhysicalBounds: null }) ExistingBodyRefusal(instance!, target);
        }
        return written;
    }

    // The declared parameter write in its own transaction; the outcome is reported by the caller.
    private static bool WriteInstanceParameters(
        Document doc,
        FamilyInstance instance,
        CreateFamilyCommand target,
        out RevitFamilyInstanceParams.ApplyOutcome? outcome
    )
    {
        using Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Update, Noun, target.SourceName)
        );
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        outcome = RevitFamilyInstanceParams.Apply(
            instance,
            target.InstanceParameters,
            target.SourceName
        );
        return transaction.Commit() == TransactionStatus.Committed;
    }

    internal InapplicableIntent? ExistingBodyRefusal(
        FamilyInstance instance,
        CreateFamilyCommand command
    )
    {
        if (command.PhysicalBounds is null && command.DrawingPlanBounds is null)
        {
            return null;
        }
        InapplicableIntent? intent = RevitFamilyBodyMeasurement.ComparePlacement(
            instance,
            command
        );
        if (intent is null)
        {
            _inapplicableIntents?.ReportClean(command.SourceName, "family_body_bounds");
        }
        else
        {
            _inapplicableIntents?.Report(intent);
        }
        // Every finding is reported, but only a "create" finding refuses the in-place write.
        return intent?.Field == "create" ? intent : null;
    }

    /// <summary>
    /// Reports the size outcome on the design type once the live instance holds its sized type.
    /// </summary>
    public void ReportSizeOnTheDesignType(CreateFamilyCommand target, FamilyLive live)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(live);
        if (
            ComponentSymbolResolution.HoldsSized(
                live.Symbol,
                target.Family,
                target.FamilyTypeName,
                target.TypeNameAuthored,
                target.WidthMeters,
                target.DepthMeters,
                live.LiveFamilyTypeCount,
                target.Authority
            )
        )
        {
            Report(target, live.Symbol!);
        }
    }

    private void ReportSize(CreateFamilyCommand command, FamilySymbol placed)
    {
        Report(command, RevitFamilyParams.ToLiveSymbol(placed));
    }

    private void Report(CreateFamilyCommand command, LiveSymbol placed)
    {
        InapplicableIntent? finding = ComponentPlanSize.Finding(command, placed);
        // When the miss is a library family's, the finding says so with the declared value.
        InapplicableIntent? sized = LibraryFamilyMiss.Unsizable(command, placed, finding);
        _librarySubstitutes?.Record(command, sized);
        if (sized is not null)
        {
            _inapplicableIntents?.Report(sized);
        }
        if (sized is null && finding is not null)
        {
            _inapplicableIntents?.Report(finding);
            return;
        }
        _inapplicableIntents?.ReportClean(command.SourceName, "family_type_size");
    }

    // The size report a mint makes after the transaction commits.
    private RevitCreatorSupport.StructuralSizeReport SizeReportedAfterCommit(CreateFamilyCommand command) =>
        new(_inapplicableIntents, command.SourceName, Kind, null, true);

    /// <summary>
    /// Whether the instance can take the resolved design type. Null when the instance already holds
    /// its sized design type, false when the symbol cannot resolve.
    /// </summary>
    internal static bool? DesignTypeInPlace(
        FamilyInstance instance,
        bool holdsDesignType,
        Func<FamilySymbol?> resolve
    )
    {
        // Null means the instance already holds its sized design type and needs no retype. False
        // covers both an unresolved symbol and a type the instance cannot take.
        if (holdsDesignType)
        {
            return null;
        }
        var symbol = resolve();
        return symbol is not null && instance.IsValidType(symbol.Id);
    }

    private bool Retype(Document doc, FamilyInstance instance, CreateFamilyCommand target)
    {
        FamilySymbol? symbol = SymbolOf(doc, Choose(doc, target));
        if (symbol is null)
        {
            return false;
        }
        string context = $"component {target.SourceName}";
        FamilySymbol? sizedBase = ResolveSize(doc, target, symbol, context, out RevitCreatorSupport.PendingSymbolMint? pendingMint);
        // The mint is handed over as a callback, so it runs only when ChangeType invokes it and
        // not during size resolution.
        return RevitInPlaceWrite.ChangeType(
            doc,
            instance,
            () => RevitCreatorSupport.MintAndActivate(
                doc, sizedBase, pendingMint,
                SizeReportedAfterCommit(target), _log, context),
            "Family",
            target.SourceName
        );
    }

    // ── size resolution ───────────────────────────────────────────

    private FamilySymbol? ResolveSize(
        Document doc,
        CreateFamilyCommand command,
        FamilySymbol symbol,
        string context,
        out RevitCreatorSupport.PendingSymbolMint? pendingMint
    )
    {
        pendingMint = null;
        // Width and depth both zero or negative: no size declared, so the loaded type is used as
        // it is.
        if (command.WidthMeters <= 0 && command.DepthMeters <= 0)
        {
            return symbol;
        }
        // The siblings are the types of the symbol's own family.
        List<FamilySymbol> siblings = RevitCreatorSupport.FamilySymbolsOf(doc)
            .Where(s => s.Family!.Id == symbol.Family!.Id)
            .ToList();
        // Height is passed as zero and depth comes last by name, so only plan width and depth
        // drive the mint.
        return RevitCreatorSupport.ResolveMintPlan(
            symbol, siblings, command.WidthMeters, 0d, _log, context,
            out pendingMint, out _, null, command.DepthMeters
        );
    }

    /// <summary>
    /// The type choice for a command among the loaded types: ambiguity rides the result and is
    /// the caller's to report.
    /// </summary>
    private static ComponentSymbolChoice<CategorizedSymbol> Choose(
        Document doc,
        CreateFamilyCommand command
    )
    {
        return HostTypeResolution.Choose(
            command.Authority,
            command.DslCategory,
            LoadedTypesOf(doc),
            named => ComponentSymbolResolution.Resolve(
                command.Family,
                command.FamilyTypeName,
                named,
                command.TypeNameAuthored));
    }

    /// <summary>
    /// The loaded family types, with their family, category and whether the add-in minted them.
    /// </summary>
    internal static IReadOnlyList<CategorizedSymbol> LoadedTypesOf(Document doc)
    {
        var out_ = new List<CategorizedSymbol>();
        out_.AddRange(
            RevitCreatorSupport.FamilySymbolsOf(doc)
            .Select(s => new CategorizedSymbol(
                s.Name,
                s.Family!.Name,
                s.Category?.Name ?? "",
                IsFennoRaMint(s)))
        );
        return new ErasedReadOnlyList<CategorizedSymbol>(out_);
    }

    /// <summary>
    /// The loaded design types: every family type except those the add-in minted, identified by
    /// their stamp rather than by name.
    /// </summary>
    /// <param name="doc">The open document.</param>
    /// <returns>The loaded design types.</returns>
    internal static IEnumerable<FamilySymbol> DesignTypesOf(Document doc)
    {
        return RevitCreatorSupport.FamilySymbolsOf(doc)
            .Where(s => !IsFennoRaMint(s));
    }

    /// <summary>
    /// The number of design types of a family, minted types excluded.
    /// </summary>
    internal static int DesignTypeCountOf(Document doc, Family family)
    {
        // Counts the family's types with minted duplicates excluded.
        return family.GetFamilySymbolIds()
            .Select(doc.GetElement)
            .OfType<FamilySymbol>()
            .Count(type => !IsFennoRaMint(type));
    }

    /// <summary>
    /// Minted types are recognised by their stamp, so a renamed mint still counts as minted.
    /// </summary>
    private static bool IsFennoRaMint(FamilySymbol symbol) =>
        RevitMintedTypeStamp.IsMintedByFennoRa(symbol);

    /// <summary>
    /// The loaded <see cref="FamilySymbol"/> a chosen symbol names, matched by type and family name.
    /// </summary>
    internal static FamilySymbol? SymbolOf(Document doc, ComponentSymbolChoice<CategorizedSymbol> choice) =>
        choice.Symbol is { } chosen
            ? RevitCreatorSupport.FamilySymbolsOf(doc)
                .First(s => s.Name == chosen.Name && s.Family!.Name == chosen.FamilyName)
            : null;

    private static bool SetMirrored(
        Document doc,
        FamilyInstance instance,
        bool mirrored,
        string name
    )
    {
        // Already in the requested state: true without opening a transaction.
        if (instance.Mirrored == mirrored)
        {
            return true;
        }
        // Only point-located instances can be mirrored here, because the plane needs the
        // instance's own point.
        if (instance.Location is not LocationPoint point)
        {
            return false;
        }
        using Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Mirror, Noun, name)
        );
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        // Revit exposes mirroring only as an action, not as a writable value.
        // Reverse by mirroring the existing placement again about its own point
        // and hand orientation; then verify the boolean contract.
        ElementTransformUtils.MirrorElements(
            doc,
            [instance.Id],
            Plane.CreateByNormalAndOrigin(instance.HandOrientation, point.Point),
            false
        );
        // The verdict below reads the regenerated placement, not the just-issued action.
        doc.Regenerate();
        // Commit is reached only when the mirror state now matches. Otherwise the transaction is
        // disposed uncommitted and rolled back, and false is returned.
        return instance.Mirrored == mirrored
            && transaction.Commit() == TransactionStatus.Committed;
    }

    /// <summary>
    /// Evidence stamps on the family instance, written in one transaction. No plan clears them;
    /// a refused plan is written without a transaction of its own.
    /// </summary>
    private bool WriteEvidence(Document doc, FamilyInstance instance, CreateFamilyCommand target)
    {
        EvidenceStampPlan? plan = target.EvidenceStamps;
        if (plan is null)
        {
            RevitEvidenceStamps.Clear(null, target.SourceName, _inapplicableIntents);
            return true;
        }
        if (plan.Refusal is not null)
        {
            RevitEvidenceStamps.Write(instance, plan, target.SourceName, _inapplicableIntents);
            return true;
        }
        using Transaction transaction = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Update, Noun, target.SourceName)
        );
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        // Commit is attempted only when the stamp write succeeded. A failed write leaves the
        // transaction to roll back on disposal.
        return (
                RevitEvidenceStamps.Write(instance, plan, target.SourceName, _inapplicableIntents)
                && transaction.Commit() == TransactionStatus.Committed
            );
    }

    internal static FamilyInstance PlaceOnLevel(
        Document doc,
        FamilySymbol symbol,
        Level level,
        PointXY position,
        LevelRelativeZ height
    )
    {
        // Meters become feet, so 1.2 m is about 3.937 ft.
        var x = RevitLengthUnits.ToFeet(position.X);
        var y = RevitLengthUnits.ToFeet(position.Y);
        var z = RevitLengthUnits.ToFeet(height.Meters);
        if (symbol.Family!.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
        {
            return doc.Create.NewFamilyInstance(
                new XYZ(x, y, z),
                symbol,
                level,
                StructuralType.NonStructural
            );
        }
        // WorkPlaneBased: placed on the level plane, then the elevation parameter carries
        // a nonzero height, refused loud when it cannot be set.
        var raw = new XYZ(x, y, RevitLevelElevation.ProjectFeet(level));
        FamilyInstance placed = doc.Create.NewFamilyInstance(
            level.GetPlaneReference(),
            raw,
            XYZ.BasisX,
            symbol
        );
        Parameter? elevation = placed.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
        // The elevation is written only when it differs by more than 1e-9 ft, so a zero height
        // needs no writable parameter. For example, 0.9 m becomes 2.953 ft.
        if (Math.Abs((elevation?.AsDouble() ?? 0) - z) > 1e-9)
        {
            if (
                elevation is null
                || elevation.IsReadOnly
                || !elevation.Set(z)
            )
            {
                throw new InvalidOperationException(
                    $"The family {symbol.Family!.Name} / {symbol.Name} could not take its offset from the level plane."
                );
            }
        }
        return placed;
    }

    /// <summary>
    /// Places a family along a path on the level. A WorkPlaneBased family is placed on the level
    /// plane along the flattened path, its height carried by <c>INSTANCE_ELEVATION_PARAM</c>; both
    /// endpoints must share one elevation, so a sloped path needs a CurveBased family.
    /// </summary>
    internal static FamilyInstance PlaceCurveOnLevel(
        Document doc,
        FamilySymbol symbol,
        Level level,
        Line curve
    )
    {
        if (symbol.Family!.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
        {
            return doc.Create.NewFamilyInstance(
                curve,
                symbol,
                level,
                StructuralType.NonStructural
            );
        }
        double planeFt = RevitLevelElevation.ProjectFeet(level);
        XYZ start = curve.GetEndPoint(0);
        XYZ end = curve.GetEndPoint(1);
        // Both ends must match within 1e-6 ft, because the flattened line can carry only one
        // height.
        if (Math.Abs(start.Z - end.Z) > 1e-6)
        {
            throw new InvalidOperationException(
                $"Sloped unhosted curve placement is not supported for WorkPlaneBased family {symbol.Family.Name} / {symbol.Name}; "
                    + "use a horizontal path, host on a wall/ceiling face, or pick a CurveBased family."
            );
        }
        Line flat = Line.CreateBound(
            new XYZ(start.X, start.Y, planeFt),
            new XYZ(end.X, end.Y, planeFt)
        );
        FamilyInstance placed = doc.Create.NewFamilyInstance(
            level.GetPlaneReference(),
            flat,
            symbol
        );
        // The instance stands on the level plane; its height above it is set through
        // the elevation parameter.
        double heightFt = start.Z - planeFt;
        Parameter? elevation = placed.get_Parameter(
            BuiltInParameter.INSTANCE_ELEVATION_PARAM
        );
        if (Math.Abs((elevation?.AsDouble() ?? 0) - heightFt) > 1e-9)
        {
            if (
                elevation is null
                || elevation.IsReadOnly
                || !elevation.Set(heightFt)
            )
            {
                throw new InvalidOperationException(
                    $"The family {symbol.Family.Name} / {symbol.Name} could not take its offset from the level plane."
                );
            }
        }
        return placed;
    }

    /// <summary>Project a <see cref="PointXYZ"/> (meters, level-relative Z) into project feet.</summary>
    private static XYZ ProjectPoint(PointXYZ point, Level level) =>
        new(
            RevitLengthUnits.ToFeet(point.X),
            RevitLengthUnits.ToFeet(point.Y),
            RevitLengthUnits.ToFeet(
                LevelZ.ToWorld(
                        new LevelRelativeZ(point.Z),
                        RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level))
                    )
                    .Meters
            )
        );

    /// <summary>
    /// Writes the declared path (<see cref="ElementField.Path"/>) as the instance's location line.
    /// </summary>
    private static bool WriteLine(Document doc, FamilyInstance instance, CreateFamilyCommand target)
    {
        // An instance without both declared path endpoints refuses the path write.
        if (target.PathStart is not { } start || target.PathEnd is not { } end)
        {
            return false;
        }
        // The path's Z is relative to the declared level, so the axis projects through it.
        Level? level = RevitCreatorSupport.ResolveNearestLevel(
            doc,
            target.LevelElevationMeters,
            target.LevelName
        );
        if (level is null)
        {
            return false;
        }
        // A null axis refuses the write and leaves the location line unchanged.
        ElementAxis? axis = ElementAxis.Build(
            start,
            end,
            null,
            RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level))
        );
        return axis is { } built
            && RevitLocationLine.Write(
                doc,
                instance,
                built,
                LocationLineRule.Exact,
                "Family",
                target.SourceName
            );
    }

}
