using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Creates a Revit railing from a <see cref="CreateRailingCommand"/>, reads
/// one back for the change feed, and updates one in place.
///
/// A railing's path is drawn flat on its host level: the host is the nearest
/// <see cref="Level"/> at or below the command's start elevation, and the rest
/// of the command's start elevation is carried by the Base Offset parameter.
/// </summary>
public sealed class RevitRailingCreator
{
    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    private Document? _activeDocument;

    private const string Noun = "Railing";

    /// <summary>
    /// How far a committed railing's top may land from the declared top
    /// before the placement diagnostic warns.
    /// </summary>
    private const double PlacementToleranceMeters = 0.001;

    public RevitRailingCreator(
        ILogger log,
        IInapplicableIntentSink? inapplicableIntents = null)
    {
        // The log is required, while the intent sink is optional; every report below is
        // null-conditional on it.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>
    /// Sets the document the next railing mutation will target. Call this
    /// before each mutation, not only once: the document seen at construction
    /// can be stale or disposed by the time a deferred mutation runs.
    /// </summary>
    public void SetActiveDocument(Document document)
    {
        _activeDocument = document;
    }

    /// <summary>
    /// Creates a railing and returns its id, or null if there is no active
    /// document, no level, the command's path cannot be built, no RailingType
    /// is loaded, the base offset cannot be set, or creation throws.
    /// </summary>
    public long? CreateRailing(CreateRailingCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        var doc = _activeDocument;
        if (doc is null)
        {
            _log.Warning("forward apply: no active document; deferring railing {Name}",
                command.SourceName);
            return null;
        }

        var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.BaseElevationMeters, command.BaseLevelName);
        if (level is null)
        {
            _log.Warning("forward apply: no Level in document; skipping railing {Name}", command.SourceName);
            return null;
        }
        // Refused before any transaction, and reported as a climb limitation rather than created
        // with a different shape.
        if (RailingPath.HasTiltedArcs(command.PathSegmentsMeters))
        {
            SurfaceClimbLimitation(command);
            return null;
        }

        // Whether this attempt minted type copies; only then is the cached
        // railing-type catalog invalidated.
        var consentedCopies = false;
        try
        {
            var types = RevitCreatorSupport.RailingTypesOf(doc);
            // With no type at all, the intent is reported and the method returns before any
            // transaction opens.
            var (railingType, intentToSurface) = types.Resolve(command);
            if (railingType is null)
            {
                _log.Warning("forward apply: no RailingType in document; railing {Name} not created", command.SourceName);
                RevitRailingTypes.Report(_inapplicableIntents, command.SourceName, intentToSurface);
                return null;
            }

            // Revit's shortest allowed curve length, handed to path building so the legs it
            // produces are judged by the same limit.
            var tolerance = doc.Application.ShortCurveTolerance;
            var flatSegments = RailingPath.BuildFlatSegments(command.PathSegmentsMeters, RevitLevelElevation.ProjectFeet(level), tolerance);
            if (flatSegments is null)
            {
                _log.Warning("forward apply: railing {Name} path is degenerate; skipping", command.SourceName);
                return null;
            }
            var path = LoopOf(flatSegments);

            using (var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Add, Noun, command.SourceName)))
            {
                tx.Start();
                var failureOptions = tx.GetFailureHandlingOptions();
                // Lets the transaction get past apply-time failures; the commit status below still
                // decides whether the railing exists.
                failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
                // Warnings raised by a transaction that ends in rollback are cleared rather than
                // left posted to the document.
                failureOptions.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(failureOptions);

                // Minting a type copy writes to the document, so it has to run inside the open
                // transaction. The check at the top of the method only decides whether any type
                // exists at all. When nothing is minted, the type and intent resolved there stay
                // in force.
                var (mintingType, degradedIntent, consented) = types.ResolveMintingCopy(command, _log);
                consentedCopies = consented;
                if (mintingType is not null)
                {
                    railingType = mintingType;
                    intentToSurface = degradedIntent;
                }
                var railing = Railing.Create(doc, path, railingType.Id, level.Id);

                // The command's start elevation above the host level rides the
                // Base Offset parameter; a railing that cannot carry it is
                // rolled back rather than committed flat on the level.
                if (!TrySetBaseOffset(railing, command, Meters(RevitLevelElevation.ProjectFeet(level)), out var failureReason))
                {
                    // The rollback comes before the limitation is reported, so the sink never
                    // hears of a railing that exists in the model.
                    tx.RollBack();
                    SurfaceBaseOffsetLimitation(command, failureReason, Meters(RevitLevelElevation.ProjectFeet(level)));
                    return null;
                }

                // Regenerate first, so the bounding box behind the stamped height reflects the new
                // type and the new base offset.
                doc.Regenerate();
                RevitPlacedTypeStamp.Mark(railing, new PlacedTypeRecord(
                    railingType.UniqueId,
                    WidthMeters: null, HeightMeters: RevitRailingGeometry.ReadHeightMeters(railing)));

                var status = tx.Commit();
                if (status != TransactionStatus.Committed)
                {
                    _log.Warning("forward apply: railing {Name} not committed (status={Status})",
                        command.SourceName, status);
                    return null;
                }

                // These steps run only after a successful commit. A rolled-back or uncommitted
                // railing gets no placement diagnostic and no clean reports.
                LogPlacementDiagnostic(command, railing, level);
                _inapplicableIntents?.ReportClean(command.SourceName, "base_offset");
                SurfaceHeightLimitation(command, railing);
                // Reports the climb limitation if the command has one, or clears the path field
                // after a successful create.
                SurfaceClimbLimitation(command);
                RevitRailingTypes.Report(_inapplicableIntents, command.SourceName, intentToSurface);
                return railing.Id.Value;
            }
        }
        catch (Exception ex)
        {
            // The using block has already disposed the transaction before this catch runs, so a
            // throw from Railing.Create or later leaves nothing committed.
            _log.Error(ex, "forward apply: Railing.Create failed for {Name} (levelId={Level})",
                command.SourceName, level.Id.Value);
            return null;
        }
        finally
        {
            // Runs on every exit, including a rollback or an exception, so type copies minted
            // inside a transaction that did not commit are never left in the cached railing-type
            // catalog. Attempts that minted nothing keep the cache.
            if (consentedCopies) RevitCreatorSupport.InvalidateRailingTypes();
        }
    }

    // ---- Change feed back-read ----

    /// <summary>
    /// Reads the field set off a live railing, or null for a railing that has
    /// a host.
    /// </summary>
    public static RailingLive? ReadLive(Document doc, Railing railing)
    {
        // Hosted railings give no live read at all, so the change feed and updates both skip them.
        if (railing.HasHost) return null;

        return new RailingLive(
            railing.Pinned,
            // Transaction-free: the detection pass reads only.
            PathSegmentsFeet: PathSegmentsOf(railing),
            ShortCurveToleranceFeet: doc.Application.ShortCurveTolerance,
            // The level is matched over the document's levels, never
            // constructed, so the read stays transaction-free.
            LevelId: RevitCreatorSupport.LevelIdOrNull(railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM)?.AsElementId()),
            Levels: RevitCreatorSupport.LevelCandidatesOf(doc),
            // Its own offset from the host level as stored, unclamped.
            BaseOffsetMeters: railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET) is { StorageType: StorageType.Double } offset
                ? Meters(offset.AsDouble())
                : null);
    }

    /// <summary>
    /// Reads a candidate for an update: the type is compared through its
    /// placed-type stamp and the height read back from the landed railing.
    /// Gated like <see cref="ReadLive"/>: a hosted railing is no candidate at
    /// all.
    /// </summary>
    public RailingLive? ReadLiveForUpdate(Document doc, Railing railing, CreateRailingCommand target, UpdateContext context)
    {
        var live = ReadLive(doc, railing);
        if (live is null) return null;

        var (expectedName, intentToSurface) = RevitCreatorSupport.RailingTypesOf(doc).Design(target);
        var currentType = doc.GetElement(railing.GetTypeId()) as RailingType;
        var height = RevitRailingGeometry.ReadHeightMeters(railing);
        bool placedTypeStillDescribes;
        // The stamp is compared only when both the type and the height can be read. Otherwise the
        // placed type counts as no longer describing the railing.
        if (currentType is not null && height is not null)
        {
            var stamp = RevitPlacedTypeStamp.Read(railing);
            placedTypeStillDescribes = stamp is not null
                && stamp.StillDescribes(currentType.UniqueId, null, height);
        }
        else
        {
            placedTypeStillDescribes = false;
        }
        var typeMatch = RailingReadback.TypeMatch(currentType?.Name, expectedName, placedTypeStillDescribes);
        // When the type field is independent, the read itself surfaces the type and height
        // intents, because no type write will follow to report them.
        if (typeMatch == FieldMatch.Independent)
        {
            RevitRailingTypes.Report(_inapplicableIntents, target.SourceName, intentToSurface);
            SurfaceHeightLimitation(target, railing);
        }
        return live with { Type = typeMatch };
    }

    /// <summary>
    /// Updates a live railing in place, keeping its ElementId: the path is
    /// redrawn, the base offset set and the type changed, each only when its
    /// field is among <paramref name="fields"/>, in that order.
    ///
    /// Returns <c>false</c> when a railing's path has tilted arcs, or when any
    /// requested step cannot land; the steps after a refused one are not
    /// attempted.
    /// </summary>
    public bool WriteInPlace(
        Document doc,
        Railing railing,
        CreateRailingCommand target,
        IReadOnlyList<ElementField> fields)
    {
        // Checked before any field, so a command with tilted arcs refuses even an update that does
        // not touch the path.
        if (RailingPath.HasTiltedArcs(target.PathSegmentsMeters))
        {
            SurfaceClimbLimitation(target);
            return false;
        }

        var written = false;
        // Each step runs only if the one before it landed. A field that was not requested counts
        // as landed, so an empty field list returns true without writing anything.
        if (!fields.Contains(ElementField.Path) || RedrawPath(doc, railing, target))
        {
            if (!fields.Contains(ElementField.BaseOffset)
                || RevitInPlaceWrite.SetLength(
                    railing,
                    BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET,
                    ForwardTranslator.RailingPlacementBaseOffsetMeters(target, LevelElevationMetersOf(doc, railing)),
                    Noun,
                    target.SourceName))
            {
                written = !fields.Contains(ElementField.RailingType)
                    || Retype(doc, railing, target);
            }
        }

        _log.Debug(
            "forward apply: railing ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            railing.Id.Value,
            target.SourceName,
            string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            written ? "written" : "refused");
        return written;
    }

    /// <summary>
    /// Sets the command's flat path as the railing's path. Returns
    /// <c>false</c> when the path cannot be built, when the path read back
    /// after <see cref="Document.Regenerate"/> does not match what was set,
    /// or when the transaction does not commit.
    /// </summary>
    private static bool RedrawPath(Document doc, Railing railing, CreateRailingCommand target)
    {
        // A base level that does not resolve flattens the path at elevation zero.
        var levelElevMeters = (doc.GetElement(railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) is Level level)
            ? RevitLevelElevation.ProjectFeet(level)
            : 0.0;
        var outgoing = RailingPath.BuildFlatSegments(target.PathSegmentsMeters, levelElevMeters, doc.Application.ShortCurveTolerance);
        if (outgoing is null) return false;

        using (var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Modify, Noun, target.SourceName)))
        {
            tx.Start();
            RevitInPlaceWrite.Suppress(tx);
            railing.SetPath(LoopOf(outgoing));
            doc.Regenerate();
            // The && stops Commit from running when the read-back path differs from the one set.
            // The transaction is then disposed while still started, and Revit rolls it back, so a
            // railing whose path did not land keeps its old path.
            return RailingPath.SamePlanSegments(PathSegmentsOf(railing), outgoing)
                && tx.Commit() == TransactionStatus.Committed;
        }
    }

    /// <summary>
    /// Resolves the command's railing type and changes the live railing to
    /// it. Returns <c>false</c> when no type resolves, or when the type change
    /// does not land or does not commit.
    /// </summary>
    private bool Retype(Document doc, Railing railing, CreateRailingCommand target)
    {
        var consentedCopies = false;
        try
        {
            using var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Modify, Noun, target.SourceName));
            tx.Start();
            RevitInPlaceWrite.Suppress(tx);

            var types = RevitCreatorSupport.RailingTypesOf(doc);
            var (newType, intentToSurface, consented) = types.ResolveMintingCopy(target, _log);
            consentedCopies = consented;
            // The type intent is reported before the null check, so it surfaces even when no type
            // resolves.
            RevitRailingTypes.Report(_inapplicableIntents, target.SourceName, intentToSurface);
            if (newType is null)
            {
                // The explicit rollback discards anything the resolve step wrote. The finally
                // block still drops the type cache.
                tx.RollBack();
                return false;
            }

            var newTypeId = newType.Id;
            railing.ChangeTypeId(newTypeId);
            doc.Regenerate();
            RevitPlacedTypeStamp.Mark(railing, new PlacedTypeRecord(
                newType.UniqueId,
                WidthMeters: null, HeightMeters: RevitRailingGeometry.ReadHeightMeters(railing)));
            // A type change that did not take also skips Commit. Disposing the started transaction
            // rolls back both the change and the stamp written just above.
            if (railing.GetTypeId() != newTypeId
                || tx.Commit() != TransactionStatus.Committed)
            {
                return false;
            }
            SurfaceHeightLimitation(target, railing);
            return true;
        }
        finally
        {
            // As in CreateRailing, the cache is dropped whenever copies were minted, whether the
            // retype committed, was rolled back or threw.
            if (consentedCopies) RevitCreatorSupport.InvalidateRailingTypes();
        }
    }

    /// <summary>
    /// The elevation, in metres, of the railing's own base level. Null when
    /// that level resolves to nothing.
    /// </summary>
    private static double? LevelElevationMetersOf(Document doc, Railing railing)
    {
        // A null elevation is passed on to the base-offset calculation as it stands.
        return (doc.GetElement(railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) is Level level)
            ? Meters(RevitLevelElevation.ProjectFeet(level))
            : null;
    }

    /// <summary>
    /// The path a <see cref="Railing"/> carries, or null when it is empty or a
    /// leg is anything but a bound line or arc, or a full circle. Each leg
    /// reads as its end points, plus the midpoint for an arc; a full circle
    /// reads as its two semicircles.
    /// </summary>
    internal static IReadOnlyList<RailingSegment>? PathSegmentsOf(Railing railing)
        => PathSegmentsOf(railing.GetPath());

    /// <summary>
    /// The path reading over a curve collection.
    /// </summary>
    internal static IReadOnlyList<RailingSegment>? PathSegmentsOf(IEnumerable<Curve> curves)
    {
        PointXYZ Point(XYZ point) => new(point.X, point.Y, point.Z);

        RailingSegment? Flat(Curve flat)
        {
            if (flat is not (Line or Arc) || !flat.IsBound) return null;
            var start = flat.GetEndPoint(0);
            var end = flat.GetEndPoint(1);
            // A normalized 0.5 is the middle of the arc's parameter range. Start, end and this
            // point are exactly what LoopOf needs to rebuild the same arc through three points.
            var mid = flat is Arc ? flat.Evaluate(0.5, normalized: true) : (XYZ?)null;
            return new RailingSegment(
                Point(start),
                Point(end),
                mid is null ? null : Point(mid));
        }

        var segments = new List<RailingSegment>();
        foreach (var curve in curves)
        {
            // An unbound arc is a full circle. With normalized: false the parameter is the angle
            // in radians, so the circle is read as 0 to π with its midpoint at π/2, then π to 2π
            // with its midpoint at 3π/2.
            if (curve is Arc { IsBound: false } circle)
            {
                for (var i = 0; i < 2; i++)
                {
                    segments.Add(new RailingSegment(
                        Point(circle.Evaluate(i * Math.PI, normalized: false)),
                        Point(circle.Evaluate((i + 1) * Math.PI, normalized: false)),
                        Point(circle.Evaluate((i + 0.5) * Math.PI, normalized: false))));
                }
                continue;
            }
            // Any other curve kind makes the whole path unreadable. A partial path is never
            // returned.
            if (Flat(curve) is not { } segment) return null;
            segments.Add(segment);
        }

        // An empty curve collection reads as null, the same as an unreadable one.
        return segments.Count == 0 ? null : segments;
    }

    /// <summary>The command's path as a Revit <see cref="CurveLoop"/>.</summary>
    private static CurveLoop LoopOf(IReadOnlyList<RailingSegment> path)
    {
        var loop = new CurveLoop();
        foreach (var segment in path)
        {
            var start = new XYZ(segment.Start.X, segment.Start.Y, segment.Start.Z);
            var end = new XYZ(segment.End.X, segment.End.Y, segment.End.Z);
            // A segment with a midpoint is rebuilt as the arc through three points, and one
            // without becomes a bound line. This mirrors how PathSegmentsOf reads legs back.
            Curve leg = segment.Midpoint is { } mid
                ? Arc.Create(start, end, new XYZ(mid.X, mid.Y, mid.Z))
                : Line.CreateBound(start, end);
            loop.Append(leg);
        }
        return loop;
    }

    /// <summary>
    /// Reports the path's climb limitation when the command has one, and
    /// clears the path field otherwise.
    /// </summary>
    private void SurfaceClimbLimitation(CreateRailingCommand command)
    {
        if (ForwardTranslator.RailingClimbInapplicableIntent(command) is { } intent)
        {
            _log.Information(
                "forward apply: railing {Name} path cannot match its native sketch: {Reason}; severity {Severity}",
                command.SourceName, intent.Reason, intent.Severity);
            _inapplicableIntents?.Report(intent);
        }
        else
        {
            _inapplicableIntents?.ReportClean(command.SourceName, "path");
        }
    }

    /// <summary>
    /// Sets the Base Offset parameter to the command's placement offset above
    /// the level. An offset of zero needs no write. On failure
    /// <paramref name="failureReason"/> says why.
    /// </summary>
    private static bool TrySetBaseOffset(Railing railing, CreateRailingCommand command, double levelElevationMeters, out string failureReason)
    {
        failureReason = string.Empty;
        var offsetMeters = ForwardTranslator.RailingPlacementBaseOffsetMeters(command, levelElevationMeters);
        // With an exact zero there is no write, so an absent or read-only Base Offset never blocks
        // a railing that sits directly on its level.
        if (offsetMeters == 0.0) return true;

        var parameter = railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET);
        if (parameter is null)
        {
            failureReason = "is absent on this railing";
            return false;
        }
        if (parameter.IsReadOnly)
        {
            failureReason = "is read-only on this railing";
            return false;
        }
        // Converts from metres to Revit's internal feet before the write.
        if (!parameter.Set(Feet(offsetMeters)))
        {
            failureReason = "would not take the value";
            return false;
        }
        return true;
    }

    private void SurfaceBaseOffsetLimitation(CreateRailingCommand command, string failureReason, double levelElevationMeters)
    {
        _log.Error("forward apply: railing {Name} needs placement offset {Offset} m but Revit's \"Base Offset\" parameter {Reason}; the railing was ROLLED BACK rather than committed flat on the level",
            command.SourceName,
            ForwardTranslator.RailingPlacementBaseOffsetMeters(command, levelElevationMeters).ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
            failureReason);
        _inapplicableIntents?.Report(ForwardTranslator.RailingBaseOffsetInapplicableIntent(command, failureReason, levelElevationMeters));
    }

    /// <summary>
    /// Logs where a committed railing landed, and warns when its top is
    /// further than <see cref="PlacementToleranceMeters"/> from the level plus
    /// base offset plus the type's top rail height.
    /// </summary>
    private void LogPlacementDiagnostic(CreateRailingCommand command, Railing railing, Level level)
    {
        var bb = railing.get_BoundingBox(null);
        if (bb is null)
        {
            _log.Warning("forward apply: railing {Name} has no bounding box to diagnose placement", command.SourceName);
            return;
        }

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var levelElevMeters = Meters(RevitLevelElevation.ProjectFeet(level));
        var maxZMeters = Meters(bb.Max.Z);
        var baseOffsetMeters = ForwardTranslator.RailingPlacementBaseOffsetMeters(command, levelElevMeters);
        _log.Verbose("forward apply: railing {Name} placement levelElevMeters={LevelElev} bboxMinZMeters={MinZ} bboxMaxZMeters={MaxZ} baseOffsetMeters={BaseOffset}",
            command.SourceName,
            levelElevMeters.ToString("F3", inv),
            Meters(bb.Min.Z).ToString("F3", inv),
            maxZMeters.ToString("F3", inv),
            baseOffsetMeters.ToString("F3", inv));

        // Without a readable type or top-rail height there is nothing to compare against, so only
        // the verbose placement line is logged.
        if (railing.Document.GetElement(railing.GetTypeId()) is not RailingType railingType
            || RevitFamilyParams.TopRailHeightFeet(railingType) is not { } typeHeightFeet)
        {
            return;
        }

        // Level 3.000 + base offset 0.150 + type height 1.070 puts the declared top at 4.220. A
        // bounding-box top of 4.230 gives an error of 0.010, which is over 0.001 and triggers the
        // warning.
        var error = maxZMeters - levelElevMeters - baseOffsetMeters - Meters(typeHeightFeet);
        if (Math.Abs(error) > PlacementToleranceMeters)
        {
            _log.Warning("forward apply: railing {Name} top landed {Error} m from the declared top (levelElev {LevelElev} + base_offset {BaseOffset} + type height {TypeHeight}); the committed top differs from the selected type's stated height",
                command.SourceName,
                error.ToString("F3", inv),
                levelElevMeters.ToString("F3", inv),
                baseOffsetMeters.ToString("F3", inv),
                Meters(typeHeightFeet).ToString("F3", inv));
        }
    }

    private static double Feet(double meters)
        => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    private static double Meters(double feet)
        => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);

    private void SurfaceHeightLimitation(CreateRailingCommand command, Railing railing)
    {
        var railingTypeName = railing.Document.GetElement(railing.GetTypeId()).Name;
        var intent = ForwardTranslator.RailingHeightInapplicableIntent(
            command,
            railingTypeName,
            RevitRailingGeometry.ReadHeightMeters(railing));

        if (intent is null)
        {
            _inapplicableIntents?.ReportClean(
                command.SourceName,
                "height");
            return;
        }

        _log.Warning(
            "forward apply: railing {Name} height intent: requested {Requested}, actual {Actual}",
            command.SourceName, intent.Requested, intent.Actual);
        _inapplicableIntents?.Report(intent);
    }
}

/// <summary>
/// The read side of a railing's geometry. Height is measured as Revit landed
/// it, from the railing's bounding-box top, its own level and its base offset,
/// in metres.
/// </summary>
internal static class RevitRailingGeometry
{
    /// <summary>
    /// The railing's measured height in metres, as judged by
    /// <see cref="ForwardTranslator.RailingMeasuredHeightMeters"/> from
    /// whatever of the bounding box, level and base offset can be read.
    /// </summary>
    public static double? ReadHeightMeters(Railing railing)
    {
        var bb = railing.get_BoundingBox(null);
        var level = railing.Document.GetElement(railing.LevelId) as Level;
        // The base offset in internal feet; each value is converted to metres below only when it
        // could be read.
        var height = railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET)?.AsDouble();
        return ForwardTranslator.RailingMeasuredHeightMeters(
            bb is null ? null : RevitLengthUnits.ToMeters(bb.Max.Z),
            level is null ? null : RevitLengthUnits.ToMeters(RevitLevelElevation.ProjectFeet(level)),
            height is null ? null : RevitLengthUnits.ToMeters(height.Value),
            railing.HasHost);
    }
}
