using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>The forward-apply ramp CREATOR: one <see cref="CreateRampCommand"/> is a ramp (one or
/// more slab flights plus zero or more landing slabs), realized as one <see cref="Floor"/> per slab,
/// in ONE transaction with Revit's failure warnings suppressed. Every flight floor sits on its own
/// nearest level, is placed flat and then sloped by editing the slab shape's two far vertices to the
/// declared rise; landings sit on their own nearest level. Each slab's floor type is resolved for
/// its declared thickness from the document's default floor type, and the placed thickness is
/// verified after commit. Revit-API only — no UI, no WPF, no file I/O.</summary>
public sealed class RevitRampCreator
{
    private const double FarEdgeTolFeet = 0.001;

    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    private Document? _activeDocument;

    public RevitRampCreator(ILogger log, IInapplicableIntentSink? inapplicableIntents = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    public void SetActiveDocument(Document document)
    {
        _activeDocument = document;
    }

    /// <summary>Creates the ramp's slabs from a validated command. Returns the first created flight
    /// floor's id (the ramp's primary Revit element), or `null` on any failure: no document, no
    /// viable flight, no default floor type, no flight floor produced, a transaction that did not
    /// commit, or an exception (logged, never rethrown — a failing ramp must not fail its
    /// neighbours). <paramref name="recordOtherSlab"/> receives every ADDITIONAL slab's id.</summary>
    public long? CreateRamp(CreateRampCommand command, Action<long>? recordOtherSlab = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (_activeDocument is not { } doc)
        {
            _log.Warning("forward apply: no active document; deferring ramp {Ramp}", command.SourceName);
            return null;
        }

        // A flight without run length is no slab.
        var viableFlights = command.Flights
            .Where(f => f.RunLengthMeters > 0d)
            .ToList();
        if (viableFlights.Count == 0)
        {
            _log.Warning("forward apply: no viable flights for ramp {Ramp}; skipping", command.SourceName);
            return null;
        }

        // A floor needs a floor type.
        var floorTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType);
        if (floorTypeId == ElementId.InvalidElementId)
        {
            _log.Warning("forward apply: no default floor type for ramp {Ramp}", command.SourceName);
            return null;
        }

        try
        {
            long? firstId = null;
            var types = new HostTypesByName(doc);
            var typedSlabs = new List<(Floor Slab, double FinishedMeters, string Path)>();
            // If any step after Start throws, the catch below returns null and the uncommitted
            // transaction is disposed, so none of this ramp's slabs remain. A SetFloorOffset
            // failure on one slab therefore drops the whole ramp.
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Create, "Ramp", command.SourceName));
            tx.Start();
            var opts = tx.GetFailureHandlingOptions();
            // Failure warnings are suppressed so that Revit warnings raised while creating or
            // sloping slabs do not block the commit.
            opts.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
            opts.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(opts);

            for (var i = 0; i < command.Flights.Count; i++)
            {
                var flight = command.Flights[i];
                if (flight.RunLengthMeters <= 0d)
                {
                    continue;
                }

                var level = RevitCreatorSupport.ResolveNearestLevel(doc, flight.BaseLevelElevationMeters, flight.BaseLevelName);
                if (level is null)
                {
                    continue;
                }

                // The first flight that resolves a level becomes the ramp's primary element, even
                // if earlier flights were skipped.
                var floor = CreateRampFlight(doc, floorTypeId, level, flight, command.SourceName, types);
                firstId ??= floor.Id.Value;
                typedSlabs.Add((floor, flight.ThicknessMeters, $"flights[{i}].thickness"));
            }

            for (var i = 0; i < command.Landings.Count; i++)
            {
                var landing = command.Landings[i];
                var level = RevitCreatorSupport.ResolveNearestLevel(doc, landing.LevelElevationMeters, landing.LevelName);
                if (level is null)
                {
                    continue;
                }

                var floor = CreateLanding(doc, floorTypeId, level, landing, command.SourceName, types);
                if (floor is not null)
                {
                    typedSlabs.Add((floor, landing.ThicknessMeters, $"landings[{i}].thickness"));
                }
            }

            // Returning here leaves the transaction uncommitted, and disposing it rolls back any
            // landings already created. Landings alone never make a ramp.
            if (firstId is null)
            {
                _log.Warning("forward apply: ramp {Ramp} produced no floors; canceling", command.SourceName);
                return null;
            }

            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                _log.Warning("forward apply: ramp {Ramp} not committed (status={Status})", command.SourceName, status);
                return null;
            }

            // Every slab other than the primary floor is handed to the caller.
            foreach (var (slab, _, _) in typedSlabs.Where(slab => slab.Slab.Id.Value != firstId.Value))
            {
                recordOtherSlab?.Invoke(slab.Id.Value);
            }

            // The placed thickness of every slab, read back after commit and checked against its
            // declaration.
            var reader = new RevitPlacedHostTypeReader(doc);
            foreach (var (slab, finishedMeters, path) in typedSlabs)
            {
                HostThicknessReport.Report(_inapplicableIntents, command.SourceName,
                    "floor", finishedMeters, reader.TryGetCompoundWidthMeters(slab.Id.Value), FarEdgeTolFeet, path);
            }

            _log.Debug("forward apply: created ramp ElementId={Id} for entity={Name}", firstId.Value, command.SourceName);
            return firstId.Value;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: ramp creation failed for {Ramp}", command.SourceName);
            return null;
        }
    }

    // One flight's slab from the core footprint: placed flat on its level, then sloped by raising
    // the two far vertices by the declared rise.
    private Floor CreateRampFlight(
        Document doc,
        ElementId floorTypeId,
        Level baseLevel,
        RampFlightData flight,
        string rampName,
        HostTypesByName types)
    {
        var footprint = RampFlightGeometry.Footprint(
            flight.DirectionX,
            flight.DirectionY,
            flight.OriginXMeters,
            flight.OriginYMeters,
            flight.BaseLevelElevationMeters,
            flight.RunLengthMeters,
            flight.WidthMeters,
            flight.OriginZMeters);
        var fallbackBaseFeet = RevitLevelElevation.ProjectFeet(baseLevel);
        var origin = new XYZ(footprint.Origin.X, footprint.Origin.Y, footprint.Origin.Z);
        var nearFar = new XYZ(footprint.FarBase.X, footprint.FarBase.Y, footprint.FarBase.Z);
        var farFar = new XYZ(footprint.FarWidth.X, footprint.FarWidth.Y, footprint.FarWidth.Z);
        var farNear = new XYZ(footprint.NearWidth.X, footprint.NearWidth.Y, footprint.NearWidth.Z);
        // The edges go origin → near-far → far-far → far-near → origin, which closes the
        // rectangle. nearFar and farFar are the far edge that TrySlope raises later.
        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(origin, nearFar));
        loop.Append(Line.CreateBound(nearFar, farFar));
        loop.Append(Line.CreateBound(farFar, farNear));
        loop.Append(Line.CreateBound(farNear, origin));

        // Floor type and offset come from one design.
        var design = footprint.AsFloor(rampName, Core.RevitLengthUnits.ToMeters(fallbackBaseFeet), flight.ThicknessMeters, flight.BaseLevelName);
        // The type is resolved before Floor.Create so the slab is created with a type matching the
        // declared thickness.
        floorTypeId = ResolveFloorType(doc, floorTypeId, design, types);
        var floor = Floor.Create(doc, new List<CurveLoop> { loop }, floorTypeId, baseLevel.Id);
        SetFloorOffset(floor, design);

        // The rise comes from the declared level elevations, not from the nearest level the flight
        // was placed on. For example, 0.5 m of rise becomes about 1.6404 internal feet.
        var riseFeet = Feet(flight.TopLevelElevationMeters - flight.BaseLevelElevationMeters);
        TrySlope(doc, floor, nearFar, farFar, riseFeet, rampName);
        _log.Debug(
            "forward apply: created ramp flight floor (run={Run}m, rise={Rise}m) for {Ramp}",
            flight.RunLengthMeters,
            flight.TopLevelElevationMeters - flight.BaseLevelElevationMeters, rampName);
        return floor;
    }

    private void TrySlope(Document doc, Floor floor, XYZ farA, XYZ farB, double riseFeet, string rampName)
    {
        // A rise at or below the tolerance, or a negative rise, leaves the slab flat.
        if (riseFeet <= FarEdgeTolFeet)
        {
            return;
        }

        try
        {
            var editor = floor.GetSlabShapeEditor();
            if (editor is null)
            {
                return;
            }

            // Regenerating after Enable is what makes the slab's shape vertices available to
            // iterate.
            editor.Enable();
            doc.Regenerate();
            foreach (SlabShapeVertex vertex in editor.SlabShapeVertices)
            {
                var position = vertex.Position;
                // Only the two far-edge corners are raised, so the slab tilts up from the near
                // edge along the run. With a tolerance of 0.001 ft (about 0.3 mm), a vertex that
                // has drifted further than that stays flat.
                if (position.IsAlmostEqualTo(farA, FarEdgeTolFeet) || position.IsAlmostEqualTo(farB, FarEdgeTolFeet))
                {
                    editor.ModifySubElement(vertex, riseFeet);
                }
            }
        }
        catch (Exception ex)
        {
            // A failed slope edit is logged and the flat slab is kept, so the ramp still commits.
            _log.Warning(ex, "forward apply: ramp slope edit failed for {Ramp}; left flat", rampName);
        }
    }

    // A landing is a slab on its level, drawn from its cleaned boundary ring.
    private Floor? CreateLanding(
        Document doc,
        ElementId floorTypeId,
        Level level,
        StairLandingData landing,
        string rampName,
        HostTypesByName types)
    {
        var loop = RevitCreatorSupport.BuildCleanedLoop(
            landing.BoundaryMeters, RevitLevelElevation.ProjectFeet(level), doc.Application.ShortCurveTolerance,
            out var cleaned);
        // A boundary that cannot form a loop skips only this landing; the rest of the ramp
        // continues.
        if (loop is null)
        {
            _log.Warning("forward apply: ramp {Ramp} landing boundary is degenerate; skipping landing", rampName);
            return null;
        }

        if (cleaned)
        {
            RevitCreatorSupport.ReportRingCleanup(_inapplicableIntents, rampName, "ramp landing");
        }

        // Floor type and offset come from one design.
        var design = landing.AsFloor(rampName, Core.RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level)));
        floorTypeId = ResolveFloorType(doc, floorTypeId, design, types);
        var floor = Floor.Create(doc, new List<CurveLoop> { loop }, floorTypeId, level.Id);
        SetFloorOffset(floor, design);
        _log.Debug("forward apply: created ramp landing ({Verts} vertices) for {Ramp}", landing.BoundaryMeters.Count, rampName);
        return floor;
    }

    /// <summary>Resolves the floor type for the design's thickness through the host type minter.
    /// Ramp slabs are floors.</summary>
    private ElementId ResolveFloorType(
        Document doc, ElementId floorTypeId, CreateFloorCommand design, HostTypesByName types)
    {
        // If the default type id does not resolve to a FloorType, it is returned unchanged.
        if (doc.GetElement(floorTypeId) is FloorType placementType)
        {
            floorTypeId = RevitHostTypeMinter.ResolveForThickness(
                doc, placementType, "Floor", string.Empty, design, null, _log, _inapplicableIntents, types)
                .TypeId;
        }

        return floorTypeId;
    }

    /// <summary>Sets the floor's height above its level to the declared offset; a slab without a
    /// writable height-above-level parameter is an error.</summary>
    private static void SetFloorOffset(Floor floor, CreateFloorCommand design)
    {
        // The exception propagates to CreateRamp's catch, which cancels the entire ramp.
        var offsetParam = RevitCreatorSupport.SettableHeightAboveLevel(floor)
                          ?? throw new InvalidOperationException("A ramp slab requires a writable height-above-level parameter.");
        offsetParam.Set(Feet(design.BaseOffsetMeters));
    }

    // ----- seam: metres → internal feet -----

    private static double Feet(double meters)
        => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
}
