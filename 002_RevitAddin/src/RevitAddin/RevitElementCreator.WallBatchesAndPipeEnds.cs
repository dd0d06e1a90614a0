/*
 * Creates a run of simple walls in one Revit transaction, then settles their joins, reads receipts
 * back from the committed document and reports them to native preservation; it also holds pipe-end
 * helpers and a timing trace. CreateWalls hands off to CreateWallRun, which returns null for any
 * run it cannot batch, before anything is written. The body runs inside Scoped with a predicate
 * that accepts a batch only when every receipt succeeded. PreexistingWallReachFor caches its
 * result per preservation instance and reads the set stored by SetChangedBeforeThePass, so that
 * set must be in place before the first call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin
{
    public sealed partial class RevitElementCreator : IElementCreator, IIdentityStampRepairHost, IWallRunReach
    {
        /// <summary>
        /// Demands a yield callback, whereas CreateWallRun tolerates a null one through the
        /// null-conditional call inside its loop.
        /// </summary>
        public WallBatchResult CreateWalls(IReadOnlyList<CreateWallCommand> commands, Func<bool> shouldYield)
        {
            ArgumentNullException.ThrowIfNull(shouldYield);
            return CreateWallRun(commands, shouldYield);
        }

        private WallBatchResult CreateWallRun(IReadOnlyList<CreateWallCommand> commands, Func<bool> shouldYield)
        {
            ArgumentNullException.ThrowIfNull(commands);
            // Any of these cases returns null with nothing written: no active document or
            // preservation, fewer than two commands, more than WallCreateBatchSize, or a command
            // that CanBatchWall rejects. A single command therefore never batches.
            if (_activeDocument is not { } liveDoc || _preservation is null ||
                commands.Count < 2 || commands.Count > WallCreateBatchSize ||
                commands.Any(command => !CanBatchWall(command)))
            {
                return null;
            }
            // Timing is on only when verbose opening outcomes are enabled; otherwise every trace
            // call does nothing.
            var trace = new WallBatchTrace(_log, RevitCreatorSupport.OpeningOutcomes.Verbose);
            // Set only at the very end of a body that reached its result, so the scope validation
            // segment is logged only for runs that got that far.
            long? scopeValidationStarted = null;
            var batch = Scoped(() =>
            {
                var slideStopped = false;
                var slidable = new List<(Wall Neighbor, XYZ Position, XYZ Other)>();
                // Neighbors and slidable ends are captured for every command before the
                // transaction starts.
                var batchNeighbors = commands.SelectMany(z => CaptureJoinNeighbors(z, null, slidable)).ToArray();
                var created = new HashSet<long>();
                var createdIds = new List<long>();
                var identityRepairs = new List<Action>();
                var ownedInCompletedTransaction = OwnedInActiveDocument();
                // Counts as owned both walls made in this run and ids the document already owned;
                // the failure guard and the join settle both use it.
                Func<long, bool> owned = id => created.Contains(id) || ownedInCompletedTransaction(id);
                var failureGuard = RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(owned, null, false);
                using (var transaction = RevitDocumentWriteGuard.NewTransaction(liveDoc,
                    FennoRaTransactionName.For(TransactionOp.Create, "WallBatch", null)))
                {
                    transaction.Start();
                    var options = transaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(failureGuard);
                    options.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(options);
                    // The whole run lives in ONE transaction: a failed run
                    // rolls back every wall it started.
                    foreach (var command in commands)
                    {
                        var step = trace.Stamp;
                        var before = createdIds.Count;
                        // The callback records the new id and stamps its identity before commit,
                        // so the stamp lands in the same transaction as the wall.
                        var attempted = _walls.CreateWall(command, ownedInCompletedTransaction, wall =>
                        {
                            created.Add(wall.Id.Value);
                            RevitElementIdentityStamp.StampBeforeCommit(wall, ElementBindingIdentity.ForSnapshot(_identitySnapshot, command.SourceName), ElementBindingIdentity.UidForSnapshot(_identitySnapshot, command.SourceName), _log);
                        }, transaction, identityRepairs);
                        // The count passed here is this wall's one-based position in the run.
                        trace.Segment("wall", step, before + 1, command.SourceName);
                        // A missing receipt leaves the transaction uncommitted and makes the body
                        // return null, which the Scoped predicate rejects.
                        if (attempted is not { } receipt) return null;
                        createdIds.Add(receipt);
                        // Yield is asked only while commands remain, so the last wall never causes
                        // BudgetYield. With five commands and a yield after the second, two walls
                        // commit and the run reports BudgetYield.
                        if (createdIds.Count < commands.Count && (shouldYield?.Invoke() ?? false))
                        {
                            slideStopped = true;
                            break;
                        }
                    }
                    var nativeCommit = trace.Stamp;
                    var status = transaction.Commit();
                    trace.Segment("nativeCommit", nativeCommit, createdIds.Count);
                    if (status != TransactionStatus.Committed) return null;
                }
                var localSettle = trace.Stamp;
                // Zip pairs each created id with its command by position and stops at the shorter
                // list, so after a yield only the created prefix is settled. A non-null refusal
                // message aborts the run by throwing.
                var settleRefusal = RevitWallCreator.SettleJoinsAndFindAMovedEnd(liveDoc, [.. createdIds.Zip(commands)],
                    slidable.Select(neighbor => neighbor.Neighbor.Id.Value), owned);
                if (settleRefusal is not null) throw new InvalidOperationException(settleRefusal);
                trace.Segment("settle", localSettle, createdIds.Count);
                var receiptsStarted = trace.Stamp;
                // Receipts are read back from the committed document, never
                // from the transaction-local handles.
                IReadOnlyList<CreateResult> batchReceipts = createdIds
                    .Select((id, index) => VerifiedWallReceipt(liveDoc, commands[index], id))
                    .ToArray();
                trace.Segment("receipts", receiptsStarted, createdIds.Count);
                var validateAndReport = trace.Stamp;
                // Order matters: neighbors are enlisted before the batch is verified, and identity
                // repairs run only after verification, before slid ends and created ids are
                // reported.
                foreach (var bad in batchNeighbors) _preservation.Enlist(bad);
                _preservation.VerifyCreatedWallBatch(batchReceipts);
                foreach (var repair in identityRepairs) repair();
                ReportSlidNeighborEnds(slidable.DistinctBy(neighbor => neighbor.Neighbor.Id));
                foreach (var receipt in batchReceipts) _preservation.RecordCreated(receipt.ElementId);
                foreach (var (command, receipt) in commands.Zip(batchReceipts))
                {
                    ReportStampedIdentity(command.SourceName, liveDoc.GetElement(new ElementId(receipt.ElementId)));
                    RetirePreservationRefusal(command.SourceName);
                }
                trace.Segment("validateAndReport", validateAndReport, createdIds.Count);
                scopeValidationStarted = trace.Stamp;
                // BudgetYield marks a run cut short by the yield callback; Complete means every
                // command was created.
                return new WallBatchResult(batchReceipts, slideStopped ? WallBatchCompletion.BudgetYield : WallBatchCompletion.Complete);
            },
            batch => batch is not null && batch.Results.All(static receipt => receipt.Status == CreateStatus.Success),
            static _ => null);
            // Only logs when the body reached its end and stamped the start.
            trace.ScopeValidation(scopeValidationStarted, batch);
            // Walls are noted as written only when the batch exists and every receipt succeeded.
            if (batch?.Results.All(static receipt => receipt.Status == CreateStatus.Success) == true)
                NoteWritten(batch.Results.Select(receipt => receipt.ElementId).ToArray());
            trace.Summary(WallCreateBatchSize, commands.Count, batch);
            return batch;
        }

        /// <summary>
        /// Rereads the committed wall and throws if its source name, IFC global id or UID differs
        /// from what the snapshot authored for that source. A non-null UidToWrite means the stored
        /// UID would need rewriting, which counts as a change.
        /// </summary>
        private CreateResult VerifiedWallReceipt(Document document, CreateWallCommand command, long id)
        {
            var committed = document.GetElement(new ElementId(id));
            if (RevitElementIdentityStamp.ReadSourceName(committed) != command.SourceName ||
                FennoRaElementIdentity.Read(committed) != ElementBindingIdentity.ForSnapshot(_identitySnapshot, command.SourceName).IfcGlobalId ||
                ElementIdentityStamp.UidToWrite(ElementBindingIdentity.UidForSnapshot(_identitySnapshot, command.SourceName), RevitElementIdentityStamp.ReadUid(committed)) is not null)
                throw new InvalidOperationException("The committed wall batch changed an authored identity.");
            // Assembly metadata is checked only for commands that carry an assembly source.
            if (command.AssemblySource is { } assembly && !RevitSourceWallAssembly.Matches(committed, assembly, "WallInstance"))
                throw new InvalidOperationException("The committed wall batch changed its source assembly metadata.");
            return CreateResult.Ok(id, committed.UniqueId);
        }

        /// <summary>
        /// The cache is reused only while the same preservation instance is passed; a different one
        /// triggers a full rescan of walls. Walls this preservation created and trusted own walls
        /// are left out of the reach.
        /// </summary>
        private PreexistingWallReach PreexistingWallReachFor(Document document, RevitNativePreservation preservation)
        {
            if (_preexistingWallReach is { } cached && ReferenceEquals(cached.Preservation, preservation))
                return cached.Reach;
            var owned = OwnedInActiveDocument();
            var changedBeforeThePass = _changedBeforeThePass;
            using var collector = new FilteredElementCollector(document);
            var reach = new PreexistingWallReach(collector.OfClass(typeof(Wall)).ToElements()
                .Where(wall => !preservation.OwnsCreated(wall.Id.Value) &&
                    !PreexistingWallReach.IsTrustedOwnWall(wall.Id.Value, wall.Pinned, changedBeforeThePass, owned))
                .Select(static wall => WallBoxOf(wall, ReferenceLine(wall), ((Wall)wall).Width)!));
            _preexistingWallReach = (preservation, reach);
            return reach;
        }

        /// <summary>
        /// The set is read when the reach is built, so a cached reach keeps whichever set was
        /// present then.
        /// </summary>
        internal void SetChangedBeforeThePass(IReadOnlySet<long> changed)
            => _changedBeforeThePass = changed;

        /// <summary>
        /// Only plain straight walls qualify: no arc point, fire rating (NaN means none), ellipse,
        /// elevation profile or openings, default join types with joins allowed at both ends, and a
        /// kind that is empty or "basic" in any casing.
        /// </summary>
        private static bool CanBatchWall(CreateWallCommand command)
            => !command.PointOnArcMeters.HasValue
               && double.IsNaN(command.FireRatingHours)
               && !command.EllipseMeters.HasValue && command.ElevationProfile is null
               && !command.ElevationOpenings.HasValue && command.JoinTypeStart is null
               && command.JoinTypeEnd is null && command.JoinAllowedStart && command.JoinAllowedEnd
               && (string.IsNullOrEmpty(command.WallKindName) ||
                   command.WallKindName.Equals("basic", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Converts each coordinate from Revit's internal feet to meters separately.
        /// </summary>
        internal static PointXYZ ToRevitPoint(XYZ feet) => new(
            RevitLengthUnits.ToMeters(feet.X),
            RevitLengthUnits.ToMeters(feet.Y),
            RevitLengthUnits.ToMeters(feet.Z));

        // --- MEP endpoint join ----------------------------------------------

        private Pipe ResolvePipe(ReviewedPipeEnd end, ref OpenTransaction a)
        {
            // Null when there is no resolver, the source has no id, or the element is not a Pipe.
            if (_hostResolver?.Invoke(end.SourceName) is not { } id) return null;
            return a.doc.GetElement(new ElementId(id)) as Pipe;
        }

        /// <summary>
        /// Both conditions must hold: the document owns the pipe and the MEP peer for this source
        /// may write.
        /// </summary>
        private bool MayJoin(Pipe pipe, ReviewedPipeEnd end, ref OpenTransaction a)
            => OwnedInActiveDocument()(pipe.Id.Value) && MepPeerMayWrite(end.SourceName);

        private PipeEndState CapturePipeEnd(Pipe pipe, int end, ref OpenTransaction a)
        {
            // Watches the opposite end: routed end 0 reads connector 1 and routed end 1 reads
            // connector 0.
            var connector = RevitMepJoints.EndConnector(pipe, 1 - end);
            return new PipeEndState(pipe, end, connector.Origin, PipeEndState.Peers(connector),
                _preservation?.Capture(pipe, [ElementField.MepJoin], null, a.mergeable, null, null, false, null, true, null, false));
        }

        internal static double FeetToMeters(double feet) => feet * RevitLengthUnits.MetersPerFoot;

        /// <summary>
        /// Two flags tracking whether an identity stamp was tried and whether native creation
        /// failed.
        /// </summary>
        private sealed class WallIdentityAttempt
        {
            internal bool Attempted { get; set; }
            internal bool NativeCreateFailed { get; set; }
        }

        /// <summary>
        /// The watch-state for one pipe end: the far end's position and
        /// connectivity, plus the native-preservation observation taken
        /// before the join.
        /// </summary>
        private sealed record PipeEndState(
            Pipe Pipe,
            int RoutedEnd,
            XYZ Position,
            HashSet<(long Owner, int Connector)> Connected,
            RevitNativePreservation.Observation Before)
        {
            /// <summary>The connectors this end currently touches, MEP
            /// systems excluded.</summary>
            internal static HashSet<(long Owner, int Connector)> Peers(Connector end)
                => RevitMepJoints.Connected(end)
                    .Where(peer => peer.Owner is not MEPSystem && peer.IsConnectedTo(end))
                    .Select(static peer => (peer.Owner.Id.Value, peer.Id))
                    .ToHashSet();

            /// <summary>
            /// True only when the far connector still exists, has moved no more than 1e-9 feet, and
            /// touches exactly the same peers as when captured.
            /// </summary>
            internal bool KeptFarEnd()
            {
                var far = RevitMepJoints.EndConnector(Pipe, 1 - RoutedEnd);
                return far is not null && far.Origin.DistanceTo(Position) <= 1e-9 &&
                    Connected.SetEquals(Peers(far));
            }
        }

        /// <summary>
        /// When constructed disabled, the timer is null, Stamp returns 0 and every logging call
        /// returns early. Copies of this struct share the same Stopwatch.
        /// </summary>
        private readonly struct WallBatchTrace
        {
            private readonly ILogger _log;
            private readonly Stopwatch _timer;

            public WallBatchTrace(ILogger log, bool enabled)
            {
                _log = log;
                _timer = enabled ? Stopwatch.StartNew() : null;
            }

            public long Stamp => _timer?.ElapsedTicks ?? 0L;

            public void Segment(string phase, long started, int count, string source = null)
            {
                if (_timer is null) return;
                // Converts a tick difference to milliseconds; with a Frequency of 10,000,000, a
                // 5,000,000-tick gap gives 500 ms.
                var elapsedMs = (_timer.ElapsedTicks - started) * 1000d / Stopwatch.Frequency;
                _log.Information("[apply-wall-batch-segment] pid={Pid} phase={Phase} count={Count} source={Source} elapsedMs={ElapsedMs}",
                    Environment.ProcessId, phase, count, source, elapsedMs);
            }

            public void ScopeValidation(long? started, WallBatchResult result)
            {
                if (started is { } value)
                    Segment("scope.validate", value, result?.Results.Count ?? 0);
            }

            /// <summary>
            /// Logs the configured batch size as requested, the commands offered as count, and only
            /// successful receipts as created; a null result reports zero created.
            /// </summary>
            public void Summary(int requested, int offered, WallBatchResult result)
            {
                if (_timer is null) return;
                _log.Information("[apply-wall-batch] pid={Pid} requested={Requested} count={Count} created={Created} elapsedMs={ElapsedMs} completion={Completion}",
                    Environment.ProcessId, requested, offered,
                    result is null ? 0 : result.Results.Count(static receipt => receipt.Status == CreateStatus.Success),
                    _timer.Elapsed.TotalMilliseconds, result?.Completion);
            }
        }
    }
}
