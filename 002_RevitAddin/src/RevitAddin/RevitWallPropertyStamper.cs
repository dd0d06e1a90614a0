/*
 * Collects every wall that carries a source name, reads its live elevation profile, straight run
 * length and the shared parameter values it already holds, and hands these facts to the stamp and
 * carrier plans, which decide what to write. The query ends in ToList, so all of these reads
 * finish before the transaction opens. Skipped walls, carrier skips and unsupported sketches are
 * logged before anything is written. Only when at least one wall has something to write does the
 * method open a transaction. It then applies the writes and collects per wall the parameters Revit
 * refused. After a successful commit it logs those refusals and the number of walls written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Writes the wall IFC property values that Revit owns onto Velvefen's shared parameters,
/// after the element exists: the live elevation profile, its status and the wall run length.
/// Walls whose recorded values already match are left alone.
/// </summary>
public sealed class RevitWallPropertyStamper
{
    /// <summary>
    /// Caps how many wall ids each grouped warning lists, while the logged count stays complete:
    /// twelve walls skipped for one reason log Count 12 and only the first five ids.
    /// </summary>
    private const int SampleWallIds = 5;
    private readonly Document _doc;
    private readonly ILogger _log;

    public RevitWallPropertyStamper(Document doc, ILogger log)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public void StampProperties()
    {
        // Read everything before any write: Revit geometry queries and parameter writes within one
        // pass have no defined interleaving.
        var stamped = new FilteredElementCollector(_doc)
            .OfClass(typeof(Wall))
            .Cast<Wall>()
            .Where(wall =>
                !string.IsNullOrEmpty(
                    RevitElementIdentityStamp.ReadSourceName(wall)
                )
            )
            .Select(ReadFacts)
            .Select(entry => (
                Entry: entry.Wall,
                Facts: entry.Facts,
                Wall: WallIfcStampPlan.Decide(entry.Facts),
                Carrier: WallIfcCarrierPlan.ProjectLive(
                    RevitWallCreator.ReadIfcCarrierFacts(entry.Wall)
                )
            ))
            .ToList();

        // Skips are reported here, ahead of the early return, so a run where no wall needs a write
        // still logs every skipped wall.
        ReportSkips(stamped.Select(entry => (entry.Facts.WallId, entry.Wall)));
        ReportCarrierSkips(stamped.Select(entry => (entry.Facts.WallId, entry.Carrier)));
        // Unsupported breps are retained as opaque IFC geometry. The DSL-owned sketch-profile
        // properties remain absent, while their actual/local detail geometry stays informal rather
        // than being reinterpreted as the wall footprint.
        ReportUnsupportedSketches(stamped.Where(entry => entry.Wall.Skip == WallStampSkip.None)
                                       .Select(entry => entry.Facts));

        // A wall drops out only when its stamp plan has no writes and its carrier decision writes
        // nothing, so walls whose stored values already match cost no transaction.
        var writes = stamped
            .Select(entry => (
                Wall: entry.Entry,
                Writes: entry.Wall.Writes,
                Carrier: entry.Carrier
            ))
            .Where(entry => entry.Writes.Count > 0 || entry.Carrier.WritesAnything)
            .ToList();
        // Returning here means a document that is already up to date opens no transaction and logs
        // no summary line.
        if (writes.Count == 0)
        {
            return;
        }

        using var tx = RevitDocumentWriteGuard.NewTransaction(_doc,
            FennoRaTransactionName.For(
                TransactionOp.Stamp, "Wall IFC Properties", null));
        // A transaction that fails to start throws before any parameter is touched, so no wall is
        // left half written.
        if (tx.Start() != TransactionStatus.Started)
        {
            throw new InvalidOperationException(
                "Could not start the wall IFC properties transaction.");
        }

        var refusals = new List<(long WallId, List<string> Parameters)>();
        foreach (var (wall, writesForWall, carrier) in writes)
        {
            // A write that reports false is recorded by parameter name instead of aborting, so the
            // remaining writes and the carriers for the same wall still run.
            var refused = writesForWall
                .Where(write => !SharedParameterStamping.Write(wall, write))
                .Select(write => write.ParameterName)
                .ToList();
            // Carrier refusals join the same list, so each wall gets at most one refusal warning
            // covering both kinds of write.
            refused.AddRange(RevitWallCreator.ApplyIfcCarriers(wall, carrier));
            if (refused.Count > 0)
            {
                refusals.Add((wall.Id.Value, refused));
            }
        }

        // A failed commit throws before ReportRefusals runs, so refusals are only reported for
        // writes that were actually kept.
        if (tx.Commit() != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(
                "Wall IFC properties could not be committed.");
        }

        ReportRefusals(refusals);
        // The count covers every wall that had something to write, including walls where some of
        // the writes were refused.
        _log.Information(
            "[wall-ifc] projected the live values of {Count} wall(s)",
            writes.Count
        );
    }

    /// <summary>
    /// Builds one wall's facts from the live profile tuple, which holds an outer ring that may be
    /// null, a flag saying whether that ring is closed, and the open rings.
    /// </summary>
    private (Wall Wall, WallStampFacts Facts) ReadFacts(Wall wall)
    {
        var profile = RevitWallCreator.ReadLiveProfileRing(_doc, wall, null);
        var raw = profile.Item1;
        bool rawClosed = profile.Item2;
        var openRings = profile.Item3;
        // The outer ring, when present, goes first. Outer ring R with open rings A and B gives R,
        // A, B. A null outer ring passes only A and B.
        var allRings = raw == null ? openRings : new[] { raw }.Concat(openRings).ToArray();
        var projection = WallElevationProfileExport.FromLiveSketch(allRings, rawClosed);

        // Only a wall whose location is a straight line gets a length. An arc wall, or a wall
        // without a location curve, records 0 metres.
        double lengthM = wall.Location is LocationCurve curve
                         && curve.Curve is Line line
            ? RevitLengthUnits.ToMeters(line.Length)
            : 0;
        var facts = new WallStampFacts(
            WallId: wall.Id.Value,
            IsStackedWallMember: wall.IsStackedWallMember,
            IsInModelGroup: wall.GroupId != ElementId.InvalidElementId,
            Projection: projection,
            RunLengthMeters: lengthM,
            // What the wall already carries, so a stamp that finds nothing to change stays
            // quiet instead of rewriting the same values on every save.
            Profile: SharedParameterStamping.Read(
                wall, "FennoRa_WallElevationProfile", StorageType.String),
            ProfileStatus: SharedParameterStamping.Read(
                wall, "FennoRa_WallElevationProfileStatus", StorageType.String),
            RunLength: SharedParameterStamping.Read(
                wall, "FennoRa_WallRunLength", StorageType.Double)
        );
        return (wall, facts);
    }

    /// <summary>
    /// Logs one warning per wall, naming all of that wall's refused parameters together.
    /// </summary>
    private void ReportRefusals(IEnumerable<(long WallId, List<string> Parameters)> refusals)
    {
        foreach (var (wallId, parameters) in refusals)
        {
            _log.Warning(
                "[wall-ifc] Revit refused to write {Parameters} on wall {WallId}, so its IFC " +
                "export does not carry what Revit holds now. An IFC export carries the value such " +
                "a parameter held before, and no FennoRa value for one never written.",
                parameters,
                wallId
            );
        }
    }

    /// <summary>
    /// The caller passes only walls whose stamp plan was not skipped, so a skipped wall that also
    /// has a fidelity issue is reported only under its skip.
    /// </summary>
    private void ReportUnsupportedSketches(
        IEnumerable<WallStampFacts> stamped)
    {
        foreach (var facts in stamped.Where(
                     facts => facts.Projection.FidelityIssue != null))
        {
            _log.Warning(
                "[wall-ifc] wall {WallId} has an unsupported elevation sketch ({Issue}); its IFC " +
                "geometry is retained without an editable DSL elevation profile",
                facts.WallId,
                facts.Projection.FidelityIssue
            );
        }
    }

    /// <summary>
    /// Flattens every decision's skips into skip and wall id pairs and groups them by the skip, so
    /// each distinct skip produces one warning covering all its walls.
    /// </summary>
    private void ReportCarrierSkips(
        IEnumerable<(long WallId, WallIfcCarrierDecision Carrier)> decisions)
    {
        foreach (var byReason in decisions
                     .SelectMany(entry =>
                         entry.Carrier.Skips.Select(skip => (skip, entry.WallId)))
                     .GroupBy(entry => entry.skip, entry => entry.WallId))
        {
            var wallIds = byReason.ToArray();
            _log.Warning(
                "[wall-ifc] {Count} wall(s) kept {Parameter} unwritten ({Skip}), e.g. {WallIds}, " +
                "so their IFC export does not carry what Revit holds now. An IFC export carries " +
                "the value such a parameter held before, and no FennoRa value for one never written.",
                wallIds.Length,
                byReason.Key.ParameterName,
                byReason.Key.Reason,
                wallIds.Take(SampleWallIds)
            );
        }
    }

    /// <summary>
    /// Groups decisions that are not None by skip and parameter name together. A null parameter
    /// name is logged as an empty string.
    /// </summary>
    private void ReportSkips(
        IEnumerable<(long WallId, WallStampDecision Decision)> decisions)
    {
        foreach (var group in decisions
                     .Where(entry => entry.Decision.Skip
                                         is not WallStampSkip.None)
                     .GroupBy(entry => (entry.Decision.Skip, entry.Decision.ParameterName)))
        {
            var wallIds = group.Select(entry => entry.WallId).ToArray();
            _log.Warning(
                "[wall-ifc] {Count} wall(s) left unstamped ({Skip} {Parameter}), e.g. {WallIds}: " +
                "their IFC geometry exports, but the FennoRa elevation-profile properties keep " +
                "their previous values, so an import can miss or misread an edited wall profile",
                wallIds.Length,
                group.Key.Skip,
                group.Key.ParameterName ?? string.Empty,
                wallIds.Take(SampleWallIds)
            );
        }
    }
}
