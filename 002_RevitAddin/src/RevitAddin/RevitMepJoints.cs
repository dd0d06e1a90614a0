/*
 * Joins the ends of a placed MEP run to the peers named by a command's joints in a Revit document.
 * Place walks the joints, skips peers outside the selection and tap-to-tap pairs, and resolves
 * each peer element. It then runs Join inside a sub-transaction, committing on success and rolling
 * back on a refusal. Join dispatches by joint kind to a native takeoff, elbow, transition or
 * direct connect, and moves the run end onto a fitting's open port when the peer port is taken.
 * Refusals go to the log and the inapplicable-intent sink. Elbows placed under a preservation
 * audit are kept in _elbows and must be verified later by RecordElbowEffects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin
{
    internal sealed partial class RevitMepJoints
    {
        private readonly Document _doc;
        private readonly ILogger _log;
        private readonly IInapplicableIntentSink _inapplicableIntents;
        /// <summary>
        /// Ownership test keyed by an element id value; PlaceElbow uses it to decide whether a peer
        /// run's connected end may be trimmed.
        /// </summary>
        private readonly Func<long, bool> _owns;
        /// <summary>
        /// Keyed by peer source name; when it returns false, PlaceElbow refuses to touch that peer.
        /// </summary>
        private readonly Func<string, bool> _peerMayWrite;
        /// <summary>
        /// When null every peer is allowed; otherwise a joint whose peer name is missing from the
        /// set is reported and skipped.
        /// </summary>
        private readonly IReadOnlySet<string>? _peerSelection;
        /// <summary>
        /// Categories that IsFitting treats as fittings, compared by category id value; Reuse and
        /// the elbow checks both depend on this list.
        /// </summary>
        private static readonly BuiltInCategory[] _fittingCategories =
        [
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipmentSet
        ];
        /// <summary>
        /// Elbow effects collected across Place calls and read by RecordElbowEffects; nothing in
        /// this class removes entries.
        /// </summary>
        private readonly List<ElbowEffect> _elbows = [];

        public RevitMepJoints(
            Document doc,
            ILogger log,
            IInapplicableIntentSink inapplicableIntents,
            Func<long, bool> owns,
            Func<string, bool> peerMayWrite,
            IReadOnlySet<string>? peerSelection = null)
        {
            _doc = doc;
            _log = log;
            _inapplicableIntents = inapplicableIntents;
            _owns = owns;
            _peerMayWrite = peerMayWrite;
            _peerSelection = peerSelection;
        }

        /// <summary>
        /// Converts a point in meters to Revit's internal feet, one component at a time; Meters
        /// below does the inverse.
        /// </summary>
        internal static XYZ Feet(PointXYZ meters) => new(
            RevitLengthUnits.ToFeet(meters.X),
            RevitLengthUnits.ToFeet(meters.Y),
            RevitLengthUnits.ToFeet(meters.Z));

        private static PointXYZ Meters(XYZ feet) => new(
            RevitLengthUnits.ToMeters(feet.X),
            RevitLengthUnits.ToMeters(feet.Y),
            RevitLengthUnits.ToMeters(feet.Z));

        /// <summary>
        /// Handles each joint of the command on its own. resolveBound maps a peer source name to an
        /// element id; a null resolver or a null result leaves the peer unresolved.
        /// </summary>
        public void Place(MEPCurve run, CreateMepCurveCommand command, Func<string, long?>? resolveBound)
        {
            foreach (var joint in command.Joints)
            {
                // The same field key goes to Report on failure and to ReportClean on success, so
                // both outcomes for one connector share a key.
                var field = $"connection {joint.ConnectorIndex}";
                if (_peerSelection is not null && !_peerSelection.Contains(joint.PeerSourceName))
                {
                    Report(
                        command,
                        joint,
                        field,
                        "The peer is outside the approved plumbing changes.");
                    continue;
                }

                if (joint.Kind == MepJointKind.TapToTap)
                {
                    Report(
                        command,
                        joint,
                        field,
                        "Two side taps are joined to each other; Revit joins a tap only to a run end or a family.");
                    continue;
                }

                var peerId = resolveBound?.Invoke(joint.PeerSourceName);
                var peer = peerId is { } resolved
                    ? _doc.GetElement(new ElementId(resolved))
                    : null;
                if (peer is null)
                {
                    if (joint.PeerIsRun)
                    {
                        // The peer run has not been placed yet: its own Place creates this joint later.
                        _log.Debug(
                            "forward apply: {Name} joint {Index} waits for {Peer}, which places it",
                            command.SourceName,
                            joint.ConnectorIndex,
                            joint.PeerSourceName);
                        continue;
                    }

                    Report(
                        command,
                        joint,
                        field,
                        "The family is not in Revit yet. Place it, then remove and re-add the DSL joint to retry.");
                    continue;
                }

                // Each joint gets its own sub-transaction, so a refused joint undoes only its own
                // changes and joints committed earlier stay in place.
                using var transaction = RevitDocumentWriteGuard.NewSubTransaction(_doc);
                transaction.Start();
                ElbowEffect? effect = null;
                JointRefusal? refusal;
                // RegenerationFailedException is rethrown ahead of the broader catch, so a
                // regeneration failure aborts Place; any other Revit ApplicationException becomes
                // the refusal text.
                try
                {
                    refusal = Join(run, joint, peer, out effect);
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException exception)
                {
                    refusal = $"Revit refused the {joint.Kind}: {exception.Message}";
                }

                if (refusal is null)
                {
                    // When the commit fails, the elbow effect is dropped and never reaches
                    // _elbows.
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        Report(
                            command,
                            joint,
                            field,
                            $"Revit did not commit the {joint.Kind}.");
                        continue;
                    }

                    if (effect is not null)
                    {
                        _elbows.Add(effect);
                    }
                    _inapplicableIntents?.ReportClean(command.SourceName, field);
                    continue;
                }

                // The rollback also undoes any run end that Reuse moved before its connect was
                // refused.
                transaction.RollBack();
                Report(command, joint, field, refusal);
            }
        }

        /// <summary>
        /// Resolves the two connectors and applies the joint. TapAtPoint leaves early for Takeoff.
        /// For other kinds the order is: confirm an existing native link, reuse an occupied peer
        /// port, then place an elbow, a transition or a direct connect. A null result means the
        /// joint is in place.
        /// </summary>
        private JointRefusal? Join(MEPCurve run, MepRunJoint joint, Element peer, out ElbowEffect? elbow)
        {
            elbow = null;
            // The run's own domain picks its fitting-side connector on a tap target.
            var domain = EndConnectors(run).FirstOrDefault()?.Domain ?? Domain.DomainUndefined;
            if (joint.Kind == MepJointKind.TapAtPoint)
            {
                return Takeoff(run, joint, peer, domain);
            }

            Connector? mine = EndConnector(run, joint.ConnectorIndex);
            Connector? theirs = peer is MEPCurve otherRun
                ? EndConnector(otherRun, joint.PeerConnectorIndex)
                : FamilyConnector(peer, joint.AtMeters, domain);
            if (mine is null || theirs is null)
            {
                return "The peer has no open connector of this run's domain.";
            }

            // Connected leaves out the run's own connectors and any non-physical references, so
            // only a real link to the peer counts.
            var alreadyJoined = mine.IsConnected
                ? Connected(mine).FirstOrDefault(other => other.Owner.Id == peer.Id)
                : null;
            if (alreadyJoined is not null)
            {
                // The run end is already natively joined to the peer: that link is
                // the one the model carries, so confirm it instead of joining twice.
                return joint.Kind == MepJointKind.Direct
                    ? DirectGap(mine, alreadyJoined, retainExisting: true)
                    : null;
            }

            // An occupied peer port goes to Reuse whatever the joint kind, including elbow and
            // transition.
            if (theirs.IsConnected)
            {
                return Reuse(run, joint, theirs, peer);
            }

            if (joint.Kind == MepJointKind.ElbowToPeer)
            {
                var missingElbow = NoRoutingFitting(run, RoutingPreferenceRuleGroupType.Elbows, "elbow");
                if (missingElbow is not null)
                {
                    return missingElbow;
                }

                return PlaceElbow(run, joint, mine, theirs, out elbow);
            }

            if (joint.Kind == MepJointKind.TransitionToPeer)
            {
                var missingTransition = NoRoutingFitting(
                    run,
                    RoutingPreferenceRuleGroupType.Transitions,
                    "transition");
                if (missingTransition is not null)
                {
                    return missingTransition;
                }

                // The transition is created with no gap check; whether Revit accepts the two ports
                // is left to Revit, whose exceptions Place catches.
                _doc.Create.NewTransitionFitting(mine, theirs);
                return null;
            }

            // Direct joints and any other kind fall through to a tolerance-checked native connect.
            return Connect(mine, theirs);
        }

        /// <summary>The refusal when the routed run's type has no routing
        /// preference rule for the native fitting a joint needs.</summary>
        private JointRefusal? NoRoutingFitting(MEPCurve run, RoutingPreferenceRuleGroupType group, string fitting)
        {
            // Runs that are not pipe or duct, or types with no routing preference manager, pass
            // unchecked; only a group with zero rules is refused.
            if (RoutedType(run) is { } routed
                && routed.Preferences.GetNumberOfRules(group) == 0)
            {
                return new(
                    $"The {routed.Type.Name} type has no {fitting} in its routing preferences; "
                        + "add one to the type in Revit, then apply again.",
                    HostSetupGap.RoutingPreference(fitting),
                    "connector left open");
            }

            return null;
        }

        /// <summary>The result when Revit refuses a native takeoff: a
        /// tee-preferring type refuses a takeoff, so the type has to say tap;
        /// anything else is reported as-is.</summary>
        private JointRefusal? NoTapJunction(MEPCurve main, string revitReason)
        {
            // When the type already prefers taps this returns null, so the exception filter in
            // Takeoff fails and Place reports Revit's raw message.
            if (RoutedType(main) is { } routed
                && routed.Preferences.PreferredJunctionType != PreferredJunctionType.Tap)
            {
                return new(
                    $"Revit refused the takeoff ({revitReason}): the {routed.Type.Name} type joins branches with a tee, not a tap; "
                        + "set its routing preferences' Preferred Junction Type to Tap with a tap fitting in Revit, then apply again.",
                    HostSetupGap.RoutingPreference("takeoff"),
                    "connector left open");
            }

            return null;
        }

        /// <summary>
        /// Returns null for any run outside the pipe and duct categories, and when the type id does
        /// not resolve to an MEPCurveType.
        /// </summary>
        private (MEPCurveType Type, RoutingPreferenceManager Preferences)? RoutedType(MEPCurve run)
        {
            // Pipe and duct runs both carry their type and its routing
            // preferences the same way.
            if (run.Category?.BuiltInCategory is (BuiltInCategory.OST_PipeCurves or BuiltInCategory.OST_DuctCurves)
                && _doc.GetElement(run.GetTypeId()) is MEPCurveType type
                && type.RoutingPreferenceManager is { } preferences)
            {
                return (type, preferences);
            }

            return null;
        }

        /// <summary>
        /// A connector index of 0 or 1 makes the run's own end the branch, tapping into the peer
        /// run as main. An index of 2 or more puts the tap on this run, so the peer supplies the
        /// branch. For example, index 2 with a family peer gives the family port nearest AtMeters
        /// as branch and this run as main. Index 0 with a family peer has no main and is refused.
        /// </summary>
        private JointRefusal? Takeoff(MEPCurve run, MepRunJoint joint, Element peer, Domain domain)
        {
            var branchIsSelf = joint.ConnectorIndex >= 2;
            var branch = !branchIsSelf
                ? EndConnector(run, joint.ConnectorIndex)
                : peer is MEPCurve otherRun
                    ? EndConnector(otherRun, joint.PeerConnectorIndex)
                    : FamilyConnector(peer, joint.AtMeters, domain);
            MEPCurve? main = branchIsSelf ? run : peer as MEPCurve;
            if (branch is null || main is null)
            {
                return "A takeoff needs a run with the tap and an open branch connector.";
            }

            if (branch.IsConnected)
            {
                return "The branch connector is already joined to another element.";
            }

            var missingTakeoff = NoRoutingFitting(main, RoutingPreferenceRuleGroupType.Junctions, "takeoff");
            if (missingTakeoff is not null)
            {
                return missingTakeoff;
            }

            try
            {
                // The exception filter turns only a tee-preferring type into a refusal; any other
                // failure propagates to Place.
                _doc.Create.NewTakeoffFitting(branch, main);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException exception)
                when (NoTapJunction(main, exception.Message) is { } tapRefusal)
            {
                return tapRefusal;
            }

            return null;
        }

        /// <summary>The peer's connector is already taken: join the run to the
        /// open end of the fitting that holds it, moving the run end onto it.</summary>
        private JointRefusal? Reuse(MEPCurve run, MepRunJoint joint, Connector theirs, Element peer)
        {
            // Looks through the elements attached to the peer port, keeps fitting family
            // instances, and takes the first End connector on any of them that is still free.
            var open = Connected(theirs)
                .Select(other => other.Owner)
                .OfType<FamilyInstance>()
                .Where(IsFitting)
                .SelectMany(fitting => Connectors(fitting.MEPModel?.ConnectorManager))
                .FirstOrDefault(connector => !connector.IsConnected && connector.ConnectorType == ConnectorType.End);
            if (open is null || run.Location is not LocationCurve location)
            {
                return peer.Name + "'s connector is already joined to an element with no open connector for this run.";
            }

            var start = location.Curve.GetEndPoint(0);
            var end = location.Curve.GetEndPoint(1);
            // MepRevitChoices.ReusedEnd works in meters and gives the new position for the chosen
            // run end; a null result is refused.
            if (MepRevitChoices.ReusedEnd(Meters(start), Meters(end), joint.ConnectorIndex, Meters(open.Origin)) is not { } moved)
            {
                return peer.Name + "'s connector is already joined to a fitting that does not line up with this run.";
            }

            // The location becomes a straight line from the kept end to the moved point, so a
            // curved run would be replaced by a line.
            location.Curve = joint.ConnectorIndex == 0
                ? Line.CreateBound(Feet(moved), end)
                : Line.CreateBound(start, Feet(moved));
            // Regenerating lets the run's connectors follow the new geometry before the moved end
            // is looked up again.
            _doc.Regenerate();
            var movedEnd = EndConnector(run, joint.ConnectorIndex);
            if (movedEnd is null)
            {
                return "The moved run lost its end connector.";
            }

            return Connect(movedEnd, open);
        }

        /// <summary>Joins two ports natively only when they overlap within
        /// tolerance. A real gap is refused rather than forcing the DSL's
        /// "overlap exactly" contract onto an unrelated native port.</summary>
        private static JointRefusal? Connect(Connector mine, Connector theirs)
        {
            // DirectGap accepts up to 0.001 m, so ports 1 mm apart or closer are joined.
            var refusal = DirectGap(mine, theirs);
            if (refusal is not null)
            {
                return refusal;
            }

            mine.ConnectTo(theirs);
            return null;
        }

        /// <summary>
        /// Measures the gap between port origins in meters. For a 0.0025 ft distance, about
        /// 0.000762 m, the gap is within tolerance; for 0.0025 m the message reads "2.5 mm apart".
        /// retainExisting changes only the repair hint and the Actual label.
        /// </summary>
        private static JointRefusal? DirectGap(
            Connector mine,
            Connector theirs,
            bool retainExisting = false)
        {
            var gap = RevitLengthUnits.ToMeters(mine.Origin.DistanceTo(theirs.Origin));
            if (gap <= 0.001)
            {
                return null;
            }

            var peerPoint = Meters(theirs.Origin);
            var peer = FormattableString.Invariant(
                $"The native ports are {gap * 1000:0.###} mm apart. The peer port is at ({peerPoint.X:0.#####}, {peerPoint.Y:0.#####}, {peerPoint.Z:0.#####}) m in Revit project coordinates.");
            var repair = retainExisting
                ? " The existing link is still in place. Align the run end with its peer port."
                : " Align the run end with its peer port, then remove and re-add the DSL joint to retry.";
            return new JointRefusal(peer + repair, Actual: retainExisting ? "existing link retained" : "connector left open");
        }

        internal static Connector? EndConnector(MEPCurve run, int index)
        {
            // Only indices 0 and 1 are valid, and the run needs a location curve; anything else
            // gives null.
            if (run.Location is not LocationCurve { Curve: { } curve } || index is not 0 and not 1)
            {
                return null;
            }

            // Picks the End connector closest to that curve end point, so index 0 gives the port
            // nearest the curve start.
            return EndConnectors(run).OrderBy(connector => connector.Origin.DistanceTo(curve.GetEndPoint(index))).FirstOrDefault();
        }

        internal static IEnumerable<Connector> EndConnectors(MEPCurve run)
        {
            return Connectors(run.ConnectorManager).Where(connector => connector.ConnectorType == ConnectorType.End);
        }

        /// <summary>
        /// Filters the peer's End connectors to the run's domain and sorts free ports first;
        /// OrderBy is stable, so the original order holds within each group. TakeWhile keeps the
        /// leading free ones. If none are free, the connected ones are candidates too. A peer that
        /// is not a family instance has no connectors, and a negative index from Nearest gives
        /// null.
        /// </summary>
        private static Connector? FamilyConnector(Element peer, PointXYZ at, Domain domain)
        {
            Connector[] free = [.. Connectors((peer as FamilyInstance)?.MEPModel?.ConnectorManager)
                .Where(connector => connector.Domain == domain && connector.ConnectorType == ConnectorType.End)
                .OrderBy(connector => connector.IsConnected)];
            var open = free.TakeWhile(connector => !connector.IsConnected).ToArray();
            Connector[] candidates = open.Length > 0 ? open : free;
            var points = new List<PointXYZ>();
            points.AddRange(candidates.Select(connector => Meters(connector.Origin)));
            var nearest = MepRevitChoices.Nearest(points, at);
            return nearest >= 0 ? candidates[nearest] : null;
        }

        internal static IEnumerable<Connector> Connected(Connector connector)
        {
            // AllRefs can include connectors on the same owner and logical references; both are
            // dropped.
            return connector.AllRefs.Cast<Connector>()
                .Where(other => other.Owner.Id != connector.Owner.Id && IsPhysical(other));
        }

        internal static bool IsPhysical(Connector connector)
        {
            // ConnectorType is a flag set, so a port with any of End, Curve or Family set counts
            // as physical.
            return (connector.ConnectorType
                & (ConnectorType.End | ConnectorType.Curve | ConnectorType.Family))
                != 0;
        }

        internal static IEnumerable<Connector> Connectors(ConnectorManager? manager)
        {
            // A null manager gives an empty sequence, so callers can chain on missing MEP models.
            return manager is null ? [] : manager.Connectors.Cast<Connector>();
        }

        internal static bool IsFitting(FamilyInstance instance)
        {
            // Compares the category id value with the built-in category cast to long, which is how
            // Revit numbers built-in category ids.
            return instance.Category is { } category
                && _fittingCategories.Any(fitting => category.Id.Value == (long)fitting);
        }

        /// <summary>
        /// Logs a warning and passes the refusal to the sink with severity "high", carrying its
        /// Actual and Missing values through.
        /// </summary>
        private void Report(
            CreateMepCurveCommand command,
            MepRunJoint joint,
            string field,
            JointRefusal refusal)
        {
            _log.Warning(
                "forward apply: {Name} {Kind} to {Peer}: {Reason}",
                command.SourceName,
                joint.Kind,
                joint.PeerSourceName,
                refusal.Reason);
            _inapplicableIntents?.Report(new InapplicableIntent(
                command.SourceName,
                field,
                $"{joint.Kind} to {joint.PeerSourceName}",
                refusal.Actual,
                refusal.Reason,
                "high",
                Missing: refusal.Missing));
        }

        /// <summary>
        /// With no preservation audit, or when the peer port is not on a run, a plain native elbow
        /// is placed and no effect is recorded. Otherwise the elbow may trim the peer run's end, so
        /// it first checks authority, peer write permission, a straight peer line and its far end.
        /// It captures the state before the change, places and regenerates, then verifies. An
        /// effect is returned only when verification passes.
        /// </summary>
        private JointRefusal? PlaceElbow(
            MEPCurve run,
            MepRunJoint joint,
            Connector mine,
            Connector theirs,
            out ElbowEffect? effect)
        {
            effect = null;
            var audit = RevitDocumentWriteGuard.CurrentAudit(_doc);
            if (audit?.Preservation is null
                || theirs.Owner is not MEPCurve targetRun)
            {
                _doc.Create.NewElbowFitting(mine, theirs);
                return null;
            }

            // Revit's native command modifies a connected overlapping end. Require
            // Lanlafen's explicit authority over the target before crossing that seam.
            var authority = NativeRelations.Releases(
                NativeRelation.ConnectedEndAndReferencedLevel,
                null,
                _owns(targetRun.Id.Value),
                targetRun.Pinned);
            // An empty release list means no authority over the target's connected end, so no
            // elbow is placed.
            if (authority.Length == 0)
            {
                return $"Revit would trim the connection end of '{joint.PeerSourceName}'. The run must be unpinned and owned by Lanlafen AI to place the elbow.";
            }

            if (!_peerMayWrite(joint.PeerSourceName))
            {
                return $"'{joint.PeerSourceName}' is held for review or a person's edit. Resolve the hold before placing the elbow.";
            }

            var targetIndex = joint.PeerConnectorIndex;
            // 1 - targetIndex selects the opposite end: index 0 gives the far end at 1, and index
            // 1 gives 0.
            if (targetRun.Location is not LocationCurve { Curve: Line targetLine }
                || EndConnector(targetRun, 1 - targetIndex) is not { } otherEnd)
            {
                return $"The elbow needs a straight peer run with an observable far end on '{joint.PeerSourceName}'.";
            }

            // Capture the unchanged target before Revit creates the fitting.
            var mergeBefore = ElbowSystemMerge.Before(run, targetRun, audit, audit.Preservation);
            // Systems the merge could remove are passed as deletable, so the captured observation
            // allows for their removal.
            var targetBefore = audit.Preservation.Capture(
                targetRun,
                authority,
                deletable: mergeBefore?.Removable);
            var originalEnd = targetLine.GetEndPoint(targetIndex);
            var farEnd = targetLine.GetEndPoint(1 - targetIndex);
            // Records the far end's physical peers as element and port id pairs, so verification
            // can check that the elbow left them untouched.
            var farPeers = new HashSet<(long ElementId, int PortId)>();
            foreach (var (elementId, portId) in PhysicalPeers(otherEnd))
            {
                farPeers.Add((elementId, portId));
            }

            var fitting = _doc.Create.NewElbowFitting(mine, theirs);
            // Regenerating before verification makes the trimmed geometry and new connections
            // visible to HasExpectedConnections.
            _doc.Regenerate();
            var created = new ElbowEffect(
                fitting,
                run,
                joint.ConnectorIndex,
                targetRun,
                targetIndex,
                originalEnd,
                farEnd,
                farPeers,
                targetBefore,
                mergeBefore);
            if (!created.HasExpectedConnections())
            {
                return $"Revit's elbow did not join the intended ends of the two runs or moved the far end of '{joint.PeerSourceName}'.";
            }

            effect = created;
            return null;
        }

        /// <summary>
        /// Call after the sub-transactions commit. It re-verifies each collected elbow against the
        /// audit and throws if any fitting was not added or its connections changed. Then it
        /// records the system merge, enlists the peer's before-state and records the fitting as
        /// created. Effects only exist under a preservation audit, so the early return has nothing
        /// to skip.
        /// </summary>
        internal void RecordElbowEffects()
        {
            var audit = RevitDocumentWriteGuard.CurrentAudit(_doc);
            if (audit?.Preservation is null)
            {
                return;
            }

            foreach (var elbow in _elbows)
            {
                if (!audit.WasAdded(elbow.Fitting.Id.Value)
                    || !elbow.HasExpectedConnections())
                {
                    throw new InvalidOperationException(
                        "The new elbow and its two intended connections could not be verified after Revit committed them.");
                }

                elbow.Merge?.Record(_doc, elbow.Run, elbow.Peer, audit, audit.Preservation);
                audit.Preservation.Enlist(elbow.PeerBefore);
                audit.Preservation.RecordCreated(elbow.Fitting.Id.Value);
            }
        }

        private static IEnumerable<(long ElementId, int PortId)> PhysicalPeers(Connector end)
        {
            if (!end.IsConnected)
            {
                return [];
            }

            // Keeps ports whose owner is not an MEP system and that point back to this end, so
            // one-sided and logical references are left out.
            return Connected(end)
                .Where(port => port.Owner is not MEPSystem && port.IsConnectedTo(end))
                .Select(port => (port.Owner.Id.Value, port.Id));
        }

        /// <summary>
        /// The implicit conversion from string sets Missing to null and Actual to "connector left
        /// open", so plain message returns stay short.
        /// </summary>
        private sealed record JointRefusal(
            string Reason,
            string? Missing = null,
            string Actual = "connector left open")
        {
            public static implicit operator JointRefusal(string reason) => new(reason);
        }

        // Verifies each element and connection Revit's elbow can alter.
        private sealed record ElbowEffect(
            FamilyInstance Fitting,
            MEPCurve Run,
            int RunIndex,
            MEPCurve Peer,
            int PeerIndex,
            XYZ OriginalEnd,
            XYZ FarEnd,
            IReadOnlySet<(long ElementId, int PortId)> FarPeers,
            RevitNativePreservation.Observation PeerBefore,
            ElbowSystemMerge? Merge)
        {
            /// <summary>
            /// Passes only when the fitting is still valid and a fitting with exactly two End
            /// ports, the peer is still a line with its far end unmoved, the near end is trimmed
            /// along the original line, the far-end peers are unchanged, and both intended ends
            /// join the fitting. Tolerances of 1e-9 are in feet.
            /// </summary>
            internal bool HasExpectedConnections()
            {
                if (!Fitting.IsValidObject
                    || !IsFitting(Fitting)
                    || Connectors(Fitting.MEPModel?.ConnectorManager)
                        .Count(port => port.ConnectorType == ConnectorType.End)
                        != 2
                    || Peer.Location is not LocationCurve { Curve: Line peerLine }
                    || peerLine.GetEndPoint(1 - PeerIndex).DistanceTo(FarEnd)
                        > 1e-9
                    || !IsTrimmedEnd(peerLine.GetEndPoint(PeerIndex))
                    || EndConnector(Peer, 1 - PeerIndex) is not { } observedFarEnd
                    || !FarPeers.SetEquals(PhysicalPeers(observedFarEnd))
                    || !JoinsFitting(EndConnector(Run, RunIndex))
                    || !JoinsFitting(EndConnector(Peer, PeerIndex)))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The end must lie on the segment from the far end toward the original end, excluding
            /// the far end itself. For example, with the original end 10 ft from the far end along
            /// x and the current end at 9.5 ft, along is 9.5, which falls within (0, 10], and the
            /// offset is 0, so it passes.
            /// </summary>
            private bool IsTrimmedEnd(XYZ end)
            {
                var original = OriginalEnd - FarEnd;
                var current = end - FarEnd;
                var direction = original.Normalize();
                var along = current.DotProduct(direction);
                return along > 0
                    && along <= original.GetLength() + 1e-9
                    && (current - (direction * along)).GetLength() <= 1e-9;
            }

            private bool JoinsFitting(Connector? end)
            {
                // Needs a mutual connection to this fitting with port origins within 0.001 m.
                return end is not null && Connected(end).Any(port =>
                    port.Owner.Id == Fitting.Id
                    && port.IsConnectedTo(end)
                    && RevitLengthUnits.ToMeters(port.Origin.DistanceTo(end.Origin))
                        <= 0.001);
            }
        }

        private sealed partial record ElbowSystemMerge(
            ElementId TypeId,
            IReadOnlySet<long> Removable)
        {
            /// <summary>
            /// Returns a merge only when both runs belong to different systems of the same system
            /// type. Removable holds the systems the audit reports as created and unchanged; when
            /// there are none the result is null. TypeId is taken from the peer's system.
            /// </summary>
            internal static ElbowSystemMerge? Before(
                MEPCurve run,
                MEPCurve peer,
                RevitNativeEffectAudit audit,
                RevitNativePreservation preservation)
            {
                var runSystem = run.MEPSystem;
                var peerSystem = peer.MEPSystem;
                if (runSystem is null
                    || peerSystem is null
                    || runSystem.Id == peerSystem.Id
                    || runSystem.GetTypeId() != peerSystem.GetTypeId())
                {
                    return null;
                }

                var removable = new HashSet<long>();
                foreach (var id in new[] { runSystem, peerSystem }
                    .Where(system => audit.HasUnchangedCreatedMepSystem(system, preservation))
                    .Select(system => system.Id.Value))
                {
                    removable.Add(id);
                }

                return removable.Count == 0
                    ? null
                    : new ElbowSystemMerge(peerSystem.GetTypeId(), removable);
            }
        }
    }
}
