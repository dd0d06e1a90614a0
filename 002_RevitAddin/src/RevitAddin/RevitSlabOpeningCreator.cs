using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;
using System;
using System.Linq;
using System.Collections.Generic;

namespace RevitAddin;

/// <summary>
/// Slab/wall opening adapter: creates an opening in the already-created host
/// slab or wall and returns its element id. The adapter owns its own Revit
/// transaction, so a failed cut rolls the opening back.
///
/// A slab opening's profile is a single closed loop of straight edges at the
/// host's level plane. The final loop edge closes back to the first point (no
/// duplicate endpoint).
/// </summary>
public sealed class RevitSlabOpeningCreator
{
    private readonly ILogger _log;
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// While this is null, every create call is deferred and returns null without reporting an
    /// intent.
    /// </summary>
    private Document? _activeDocument;

    public RevitSlabOpeningCreator(
        ILogger log,
        IInapplicableIntentSink? inapplicableIntents = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>Set/clear the explicit document used during apply.</summary>
    public void SetActiveDocument(Document? document)
    {
        _activeDocument = document;
    }

    /// <summary>
    /// Apply one create_slab_opening command: cut an opening into
    /// <paramref name="command"/>'s resolved host wall or slab. Returns the new
    /// Revit element id on success, or null when there is no active document,
    /// the host is not bound yet, or the opening cannot be created (logged;
    /// nothing persists).
    /// </summary>
    public long? CreateSlabOpening(CreateSlabOpeningCommand command, Func<string, long?>? hostResolver, Func<long, bool>? ownsLiveElement = null, WallCutTopBinding? replacedTop = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (_activeDocument is not { } doc)
        {
            _log.Warning("forward apply: no active document; deferring opening {Name}", command.SourceName);
            return null;
        }

        long? resolvedHostId = hostResolver?.Invoke(command.HostId);
        Element? host = resolvedHostId is { } id ? doc.GetElement(new ElementId(id)) : null;
        if (host == null)
        {
            _log.Warning(
                "forward apply: host '{Host}' for opening {Name} not bound; deferring",
                command.HostId,
                command.SourceName);
            return null;
        }

        // Without a predicate, no existing element counts as owned, so only the opening being
        // created can be treated as owned at a join.
        Func<long, bool> owns = ownsLiveElement ?? (_ => false);
        if (host is Wall wall)
        {
            // Only a Wall takes the two-corner rectangular cut. Every other host gets the profile
            // cut.
            return CutWallOpening(doc, wall, command, owns, WallCutTop.For(command, replacedTop));
        }
        return CutSlabOpening(doc, host, command, owns);
    }

    /// <summary>
    /// Cut the rectangular hole in a host wall. <c>NewOpening(Wall, XYZ, XYZ)</c>
    /// takes two corners along the wall axis; both corners come from
    /// <see cref="ForwardTranslator.WallOpeningCorners"/>.
    /// <para/>
    /// The 2-point overload only cuts a rectangle, so an arbitrary profile is
    /// approximated by the command's width and height and the gap is reported
    /// (<see cref="ForwardTranslator.WallOpeningProfileApproximation"/>).
    /// </summary>
    private long? CutWallOpening(Document doc, Wall wall, CreateSlabOpeningCommand command, Func<long, bool> ownsLiveElement, WallCutTop top)
    {
        // A curved or point-located wall fails here, before any transaction is opened.
        if (wall.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line axis)
        {
            _log.Warning("forward apply: wall opening {Name} host wall is not a straight line; skipping", command.SourceName);
            ReportFailure(command, hostIsWall: true, "host wall has no straight location axis");
            return null;
        }

        // The cut ignores the profile. The mismatch is reported as an intent only after the cut
        // commits.
        if (command.ProfileMeters.Count > 0)
        {
            _log.Warning(
                "forward apply: wall opening {Name} has an arbitrary profile ({Count} pts) the 2-point NewOpening(wall) overload cannot cut; approximating with a {Width}m x {Height}m rectangle (IFC emits the full polygon) — Revit/IFC mismatch",
                command.SourceName,
                command.ProfileMeters.Count,
                command.WidthMeters,
                command.HeightMeters);
        }

        // The corners are computed along the wall's own axis direction.
        XYZ axisDirection = axis.Direction;
        (PointXYZ start, PointXYZ end) = ForwardTranslator.WallOpeningCorners(
            command.OriginXMeters,
            command.OriginYMeters,
            command.LevelElevationMeters,
            command.OriginZMeters,
            command.WidthMeters,
            command.HeightMeters,
            axisDirection.X,
            axisDirection.Y);
        // Revit's internal length unit is feet, so each corner is converted from meters.
        var pStart = new XYZ(
            RevitCreatorSupport.Feet(start.X),
            RevitCreatorSupport.Feet(start.Y),
            RevitCreatorSupport.Feet(start.Z));
        var pEnd = new XYZ(
            RevitCreatorSupport.Feet(end.X),
            RevitCreatorSupport.Feet(end.Y),
            RevitCreatorSupport.Feet(end.Z));

        try
        {
            Opening? opening = CommitOpening(
                doc,
                command,
                hostIsWall: true,
                ownsLiveElement,
                () => StandTop(doc.Create.NewOpening(wall, pStart, pEnd), top));

            // A null result was already reported inside CommitOpening, so nothing more is reported
            // here.
            if (opening is null)
            {
                return null;
            }

            _log.Debug("forward apply: created wall opening ElementId={Id} in wall {Host} for {Name} (w={Width}m h={Height}m)",
                opening.Id.Value, command.HostId, command.SourceName, command.WidthMeters, command.HeightMeters);
            // The profile approximation takes precedence over the mesh approximation. When neither
            // applies, an earlier "opening" intent is cleared.
            ReportOrClear(command, ForwardTranslator.WallOpeningProfileApproximation(command)
                ?? ForwardTranslator.OpeningMeshApproximation(command, hostIsWall: true));
            return opening.Id.Value;
        }
        catch (Exception ex)
        {
            // An exception from NewOpening or StandTop leaves CommitOpening before Commit, so this
            // is the only report for it.
            _log.Warning(ex,
                "forward apply: wall {Host} refused the rectangular opening for {Name}; skipping",
                command.HostId, command.SourceName);
            ReportFailure(command, hostIsWall: true, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The top an opening cut in a wall currently carries: its top level,
    /// referenced by element id, plus that level's elevation in project
    /// meters. Null when the opening is not a wall cut or its top level
    /// element is absent.
    /// </summary>
    internal static WallCutTopBinding? TopBindingOf(Opening opening)
    {
        // Also null for an unconnected top, whose height type holds an id that resolves to no
        // Level.
        if (opening.Host is not Wall
            || opening.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() is null
            || opening.Document.GetElement(opening.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId()) is not Level level)
        {
            return null;
        }

        return new WallCutTopBinding(level.Id.Value, RevitLevelElevation.ProjectMeters(level));
    }

    /// <summary>
    /// Seats the top of a freshly cut wall opening. An unconnected top clears
    /// the top level and writes the unconnected height; a bound top writes the
    /// top level and the top offset. Throws when Revit refuses either write.
    /// </summary>
    private static Opening StandTop(Opening opening, WallCutTop top)
    {
        opening.Document.Regenerate();
        // The height type is written first. Because && short-circuits, a refused first write skips
        // the second. An unknown top kind counts as refused.
        bool wrote = top switch
        {
            WallCutTop.Unconnected u => Set(opening, BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId)
                && Set(opening, BuiltInParameter.WALL_USER_HEIGHT_PARAM, RevitCreatorSupport.Feet(u.HeightMeters)),
            WallCutTop.BoundTo b =>
                Set(opening, BuiltInParameter.WALL_HEIGHT_TYPE, new ElementId(b.LevelId))
                && Set(opening, BuiltInParameter.WALL_TOP_OFFSET, RevitCreatorSupport.Feet(b.TopOffsetMeters)),
            _ => false,
        };
        if (!wrote)
        {
            // This propagates out of the cut before Commit, so the transaction is not committed
            // and CutWallOpening reports this message.
            throw new InvalidOperationException(
                $"Revit refused to stand the wall cut's top as {top}.");
        }

        return opening;
    }

    private static bool Set(Element element, BuiltInParameter id, ElementId value)
    {
        Parameter? parameter = element.get_Parameter(id);
        // An element id equal to the current one counts as written without calling Set, so
        // rebinding the same level does not fail. The double overload has no such check.
        return parameter is not null
            && !parameter.IsReadOnly
            && (parameter.AsElementId() == value || parameter.Set(value));
    }

    private static bool Set(Element element, BuiltInParameter id, double feet)
    {
        Parameter? parameter = element.get_Parameter(id);
        return parameter is not null && !parameter.IsReadOnly && parameter.Set(feet);
    }

    /// <summary>
    /// Runs the cut in its own transaction, letting joins with owned elements
    /// (or the opening being created) be resolved. Returns the opening when the
    /// transaction commits; otherwise reports the unowned join or the rollback
    /// reason and returns null.
    /// </summary>
    private Opening? CommitOpening(Document doc, CreateSlabOpeningCommand command, bool hostIsWall,
        Func<long, bool> ownsLiveElement, Func<Opening> cut)
    {
        // This stays null until the cut returns. The join policy reads it lazily, so failures
        // processed at Commit already see the new opening's id.
        long? createdOpeningId = null;
        var suppressor = RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(
            JoinFailurePolicy.OwnedOrBeingCreated(ownsLiveElement, () => createdOpeningId));
        using Transaction tx = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Create, "Slab Opening", command.SourceName));
        tx.Start();
        FailureHandlingOptions options = tx.GetFailureHandlingOptions();
        // The preprocessor is installed before the cut, so every failure the cut raises passes
        // through it.
        options.SetFailuresPreprocessor(suppressor);
        // After a rollback, failures are dropped rather than left for later display.
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);

        Opening opening = cut();
        createdOpeningId = opening.Id.Value;

        TransactionStatus status = tx.Commit();
        if (status == TransactionStatus.Committed)
        {
            // A successful commit clears any previously reported "join" intent for this opening.
            _inapplicableIntents?.ReportClean(command.SourceName, "join");
            return opening;
        }
        // When the suppressor reports an unowned join, the generic rollback failure is not
        // reported as well. The warning below is logged in both cases.
        if (!suppressor.ReportUnownedJoin(
                _inapplicableIntents,
                command.SourceName,
                "opening",
                JoinBlockedOperation.Cut))
        {
            ReportFailure(command, hostIsWall, RevitCreatorSupport.DescribeRollback(tx, status));
        }

        _log.Warning(
            "forward apply: {Kind} opening {Name} not committed (status={Status}; unowned elements at the join: {Unowned})",
            hostIsWall ? "wall" : "slab",
            command.SourceName,
            status,
            string.Join(",", suppressor.LastUnownedJoinElementIds));
        return null;
    }

    private void ReportOrClear(CreateSlabOpeningCommand command, InapplicableIntent? divergence)
    {
        // A null divergence is not ignored: it clears any earlier "opening" intent for this
        // source.
        if (divergence is { } blocking)
        {
            _inapplicableIntents?.Report(blocking);
        }
        else
        {
            _inapplicableIntents?.ReportClean(command.SourceName, "opening");
        }
    }

    /// <summary>Raise the blocking intent for a cut Revit could not commit at all.</summary>
    private void ReportFailure(CreateSlabOpeningCommand command, bool hostIsWall, string reason)
    {
        _inapplicableIntents?.Report(ForwardTranslator.OpeningCreationFailure(command, hostIsWall, reason));
    }

    /// <summary>
    /// Cuts a profile opening in any non-wall host. Every null return has already been reported to
    /// the sink.
    /// </summary>
    private long? CutSlabOpening(Document doc, Element host, CreateSlabOpeningCommand command, Func<long, bool> ownsLiveElement)
    {
        // An opening that states neither a plan depth nor a profile says nothing
        // about its shape, so it is refused rather than cut.
        if (ForwardTranslator.SlabOpeningMissingDepth(command) is { } missingDepth)
        {
            _log.Warning("forward apply: slab opening {Name} states no plan depth and no profile; refusing to cut a void the DSL did not describe", command.SourceName);
            _inapplicableIntents?.Report(missingDepth);
            return null;
        }

        try
        {
            // The profile lies at the level elevation. OriginZMeters plays no part in a slab cut.
            double profileZ = RevitCreatorSupport.Feet(command.LevelElevationMeters);
            // A null profile means the ring was degenerate after cleaning against this tolerance,
            // which is in feet.
            CurveArray? profile = BuildProfile(command, profileZ, doc.Application.ShortCurveTolerance);
            if (profile is null)
            {
                _log.Warning("forward apply: slab opening {Name} profile is degenerate; skipping", command.SourceName);
                ReportFailure(command, false, "profile is degenerate after removing edges below Revit's short-curve tolerance");
                return null;
            }

            // Passing false asks for a vertical opening rather than one perpendicular to the host
            // face.
            Opening? opening = CommitOpening(doc, command, hostIsWall: false, ownsLiveElement,
                () => doc.Create.NewOpening(host, profile, false));

            if (opening is null)
            {
                return null;
            }

            _log.Debug("forward apply: created slab opening ElementId={Id} in host {Host} for {Name}",
                opening.Id.Value, command.HostId, command.SourceName);
            ReportOrClear(command, ForwardTranslator.OpeningMeshApproximation(command, hostIsWall: false));
            return opening.Id.Value;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "forward apply: NewOpening failed for slab opening {Name}", command.SourceName);
            ReportFailure(command, false, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A closed loop of straight edges at the host's plane. The final loop edge
    /// closes from the last vertex back to the first, so the profile is a single
    /// closed polygon with no duplicate endpoint. The cleaning rules live in
    /// <see cref="SlabOpeningProfile"/>.
    /// </summary>
    private CurveArray? BuildProfile(CreateSlabOpeningCommand command, double profileZ, double shortCurveToleranceFeet)
    {
        // Vertices come back already in feet and are used as XYZ coordinates without conversion.
        if (SlabOpeningProfile.RingFeet(command, shortCurveToleranceFeet) is not { } profilePoints)
        {
            return null;
        }

        var curveArray = new CurveArray();
        // A cleaned ring is still cut; the cleanup is only reported.
        if (profilePoints.CollapsedNearDuplicate)
        {
            RevitCreatorSupport.ReportRingCleanup(_inapplicableIntents, command.SourceName, "slab opening");
        }
        IReadOnlyList<PointXY> ring = profilePoints.Vertices;
        for (int i = 0; i < ring.Count; i++)
        {
            PointXY start = ring[i];
            // The modulo closes the loop. With four vertices the edges are 0-1, 1-2, 2-3 and 3-0.
            PointXY end = ring[(i + 1) % ring.Count];
            curveArray.Append(Line.CreateBound(
                new XYZ(start.X, start.Y, profileZ),
                new XYZ(end.X, end.Y, profileZ)));
        }

        return curveArray;
    }

    /// <summary>
    /// Reads the live state of an opening for comparison with its target
    /// command: pinned state, current and expected host, plan loop and level
    /// candidates for a slab cut, or the rectangular hole for a wall cut.
    /// </summary>
    public LiveReadResult ReadLive(Document doc, Opening opening, CreateSlabOpeningCommand target, UpdateContext context, Func<string, long?>? hostResolver, bool unchangedSinceAccepted = false)
    {
        // The opening's own last accepted state comes from the update context.
        CreateSlabOpeningCommand? previous = context.LastWritten as CreateSlabOpeningCommand;

        // A cut whose host has no live element yet is skipped, not treated as removed.
        if (hostResolver?.Invoke(target.HostId) is not { } hostId)
        {
            _log.Warning("forward apply: host '{Host}' for slab opening {Name} not bound; deferring its update", target.HostId, target.SourceName);
            return LiveReadResult.Unread(UpdateOutcome.Skipped);
        }

        // Only the fields for the host's kind are read. The other kind's fields stay null.
        bool hostIsWall = opening.Host is Wall;

        return LiveReadResult.Read(new SlabOpeningLive(
            opening.Pinned,
            opening.Host?.Id.Value,
            hostId,
            previous is null ? null : hostResolver(previous.HostId),
            hostIsWall,
            hostIsWall ? null : PlanLoopOf(opening),
            doc.Application.ShortCurveTolerance,
            hostIsWall ? null : RevitCreatorSupport.LevelIdOrNull(opening.Host?.LevelId),
            hostIsWall ? null : RevitCreatorSupport.LevelCandidatesOf(doc),
            hostIsWall ? WallCutOf(opening) : null,
            hostIsWall && unchangedSinceAccepted));
    }

    /// <summary>The rectangular hole of a straight-wall cut, read from its
    /// boundary corners — null when the hole is not that shape.</summary>
    private static WallCutFeet? WallCutOf(Opening opening)
    {
        // A cut whose host is no longer a straight wall reads as null, the same as a
        // non-rectangular hole.
        if (!opening.IsRectBoundary || opening.BoundaryRect is not { Count: 2 }
            || opening.Host is not Wall { Location: LocationCurve { Curve: Line axis } })
        {
            return null;
        }

        XYZ a = opening.BoundaryRect[0], b = opening.BoundaryRect[1];
        return new WallCutFeet(
            new PointXYZ(a.X, a.Y, a.Z),
            new PointXYZ(b.X, b.Y, b.Z),
            axis.Direction.X,
            axis.Direction.Y);
    }

    /// <summary>The cut's plan loop, read from the start points of its boundary
    /// curves — null when fewer than three points are found.</summary>
    private static IReadOnlyList<PointXYZ>? PlanLoopOf(Opening opening)
    {
        // Only start points are kept. In a closed loop each end point repeats the next curve's
        // start, so no vertex is duplicated. An arc is reduced to its start point.
        List<PointXYZ> loop = opening.BoundaryCurves.Cast<Curve>()
            .Select(curve => curve.GetEndPoint(0))
            .Select(point => new PointXYZ(point.X, point.Y, point.Z))
            .ToList();
        return loop.Count < 3 ? null : loop;
    }
}
