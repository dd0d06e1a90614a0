/*
 * Detaches a pipe from plumbing fixtures at run ends whose joints a command removes, then checks
 * that nothing else changed. Read validates each removed joint against the live model and returns
 * null on any doubt. Otherwise it builds an instance that records the original piping system's id,
 * unique id and type. It also snapshots the physical ports of the pipe and fixtures, leaving out
 * the edges to be cut. Disconnect cuts those edges, and Verify compares the live model with that
 * construction-time state. EnlistNewSystem and Enlist pass the outcome to RevitNativePreservation,
 * and Enlist makes Verify one of its requirements.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using RevitAddin.Core;

namespace RevitAddin;

// Revit has no generic run-side API that disconnects a fixture or accessory
// from a pipe without connecting the survivors. This commit-owned rollback
// removes only already-confirmed opposite physical ports and stops at Verify.
internal sealed class RevitMepFixtureDisconnection
{
    /// <summary>
    /// Pairs of a pipe end connector and its fixture port to cut; Read rejects a pipe connector
    /// that appears twice.
    /// </summary>
    private readonly (Connector Pipe, Connector Fixture)[] _edges;
    /// <summary>
    /// The pipe comes first, then each fixture owner once, deduplicated by id value.
    /// </summary>
    private readonly Element[] _elements;
    /// <summary>
    /// JSON port snapshot taken at construction, before any Disconnect call.
    /// </summary>
    private readonly string _expectedPorts;
    private readonly Pipe _pipe;
    private readonly ElementId _originalSystemId;
    private readonly string _originalSystemUid;
    private readonly ElementId _systemType;

    /// <summary>
    /// Fallback when the pipe end and fixture port do not coincide. The pipe's accepted evidence
    /// must hold exactly one end with this connector index, and that end must name the fixture's
    /// server key as its peer. Its finite at point, after Feet conversion, must lie within 1e-9 of
    /// exactly one physical fixture port, and that port must be the live peer. Missing entries or
    /// malformed JSON yield false.
    /// </summary>
    private static bool MatchesAcceptedPeer(
        Pipe pipe, string sourceName, FamilyInstance fixture, MepRunJoint joint,
        Connector peer, RevitNativePreservation? preservation, string? projectId)
    {
        // Live read proof: both endpoints must still have the exact accepted
        // field fingerprints, while the physical point may only support a
        // known post-move peer via the committer's resolved coincidence.
        var pipeRead = preservation?.AcceptedReadEntry(pipe, sourceName, projectId);
        // The fixture entry is read only once the pipe entry exists, so preservation is non-null
        // at this point.
        var fixtureRead = pipeRead is null ? null :
            preservation!.AcceptedReadEntry(fixture, joint.PeerSourceName, projectId);
        if (pipeRead is null || fixtureRead is null) return false;
        try
        {
            using var read = JsonDocument.Parse(pipeRead.ReadEvidenceJson);
            if (!TryObjectProperty(read.RootElement, "joints", out var joints) ||
                !TryObjectProperty(joints, "ends", out var ends) ||
                ends.ValueKind != JsonValueKind.Array) return false;
            // Ends with a non-numeric or non-Int32 index are skipped; zero or several matches fail
            // the Length check below.
            var matchesEnd = ends.EnumerateArray().Where(end =>
                TryObjectProperty(end, "connector_index", out var index) &&
                index.ValueKind == JsonValueKind.Number &&
                index.TryGetInt32(out var value) && value == joint.ConnectorIndex).ToArray();
            if (matchesEnd.Length != 1 ||
                !TryObjectProperty(matchesEnd[0], "peer", out var evidencePeer) ||
                evidencePeer.ValueKind != JsonValueKind.String ||
                evidencePeer.GetString() != fixtureRead.ServerKey ||
                !TryObjectProperty(matchesEnd[0], "at", out var at) ||
                !TryCoordinate(at, "x", out var x) ||
                !TryCoordinate(at, "y", out var y) ||
                !TryCoordinate(at, "z", out var z)) return false;
            // Compare at the same authored schema precision. A Revit port can
            // have representation drift from the accepted request point; the
            // peer, command endpoint, and accepted evidence must also agree.
            var point = RevitMepJoints.Feet(new PointXYZ(x, y, z));
            // Two physical ports at the evidence point make the proof fail, even if one of them is
            // the peer.
            var matchingLive = RevitMepJoints.Connectors(fixture.MEPModel?.ConnectorManager)
                .Where(port => RevitMepJoints.IsPhysical(port) &&
                    port.Origin.DistanceTo(point) <= 1e-09).ToArray();
            return matchingLive.Length == 1 && Same(matchingLive[0], peer);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// TryGetProperty throws on non-object elements, so arrays and scalars are treated as absent
    /// instead.
    /// </summary>
    private static bool TryObjectProperty(
        JsonElement element, string name, out JsonElement value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out value);
    }

    /// <summary>
    /// NaN and infinities are rejected before they can reach the distance test.
    /// </summary>
    private static bool TryCoordinate(JsonElement element, string name, out double value)
    {
        value = 0;
        return TryObjectProperty(element, name, out var coordinate) &&
            coordinate.ValueKind == JsonValueKind.Number &&
            coordinate.TryGetDouble(out value) && double.IsFinite(value);
    }

    /// <summary>
    /// Capture depends on the pipe being first. A fixture joined at both pipe ends is listed once.
    /// </summary>
    private RevitMepFixtureDisconnection(
        Pipe pipe, PipingSystem system, (Connector Pipe, Connector Fixture)[] edges)
    {
        _pipe = pipe; _originalSystemId = system.Id;
        _originalSystemUid = system.UniqueId; _systemType = system.GetTypeId(); _edges = edges;
        var elements = new List<Element> { pipe };
        elements.AddRange(edges.Select(edge => edge.Fixture.Owner)
            .DistinctBy(element => element.Id.Value));
        _elements = elements.ToArray();
        _expectedPorts = PortsWithoutRemovedEdges();
    }

    /// <summary>
    /// Any failed check returns null for the whole run, so one bad joint aborts everything and is
    /// not skipped. A null resolveBound makes every joint fail.
    /// </summary>
    internal static RevitMepFixtureDisconnection? Read(
        MEPCurve run, CreateMepCurveCommand target, UpdateContext context,
        Func<string, long?>? resolveBound, Func<long, bool> owns,
        Func<string, bool> peerMayWrite,
        RevitNativePreservation? preservation = null,
        string? projectId = null)
    {
        if (run is not Pipe pipe || pipe.MEPSystem is not PipingSystem system ||
            pipe.Pinned || !owns(pipe.Id.Value)) return null;
        var removals = MepFixtureDisconnection.Removed(target, context.LastWritten);
        // If the removal list is empty, the loop is skipped and the result is an instance with no
        // edges.
        if (removals is null) return null;
        var edges = new List<(Connector Pipe, Connector Fixture)>();
        foreach (var joint in removals)
        {
            // Both absence and stale/sibling coordination are ownership
            // uncertainty, not a free physical disconnect. The sweep requires
            // proof that the opposite bound element is no longer peer/algo-written.
            if (!peerMayWrite(joint.PeerSourceName)) return null;
            var resolved = resolveBound?.Invoke(joint.PeerSourceName);
            if (resolved is not { } peerId || !owns(peerId) ||
                pipe.Document.GetElement(new ElementId(peerId)) is not FamilyInstance fixture ||
                fixture.Pinned ||
                fixture.Category?.BuiltInCategory != BuiltInCategory.OST_PlumbingFixtures ||
                fixture.GroupId != ElementId.InvalidElementId) return null;
            // An index with no matching end connector aborts the run.
            var mine = RevitMepJoints.EndConnector(pipe, joint.ConnectorIndex);
            if (mine is null) return null;
            // The pipe endpoint must have exactly one live peer: the same
            // fixture, coinciding with the port.
            var live = RevitMepJoints.Connected(mine).Where(port => port.IsConnectedTo(mine)).ToArray();
            // Only mutual connections count; zero or several leave the end ambiguous.
            if (live.Length != 1) return null;
            var peer = live[0];
            // A gap over 1e-9 between the pipe end and the peer is allowed only when the accepted
            // evidence proves that peer. The pipe end must also lie on the joint's point after the
            // Feet conversion.
            if (peer.Owner.Id != fixture.Id || !mine.IsConnectedTo(peer) ||
                (peer.Origin.DistanceTo(mine.Origin) > 1e-09 &&
                 !MatchesAcceptedPeer(
                     pipe, target.SourceName, fixture,
                     joint, peer, preservation, projectId)) ||
                mine.Origin.DistanceTo(RevitMepJoints.Feet(joint.AtMeters)) >
                   1e-09) return null;
            edges.Add((mine, peer));
        }
        // Two joints naming the same pipe end give a repeated connector Id. For example, two
        // removals at index 0 give 2 edges but only 1 distinct Id, so the result is null.
        return edges.Count != edges.Select(edge => edge.Pipe.Id).Distinct().Count()
            ? null : new RevitMepFixtureDisconnection(pipe, system, edges.ToArray());
    }

    internal void Disconnect()
    {
        // Cuts each edge from the pipe side; the remaining ports are not reconnected here.
        foreach (var (pipe, fixture) in _edges) pipe.DisconnectFrom(fixture);
    }

    /// <summary>
    /// Each cut edge must be gone in both directions, and the original system must still exist with
    /// the same unique id and type. The pipe's current system must share that type. The snapshot,
    /// still without the cut edges, must equal the one from construction, so any other changed
    /// connection, origin or axis fails.
    /// </summary>
    internal bool Verify() =>
        _edges.All(edge => !edge.Pipe.IsConnectedTo(edge.Fixture) &&
            !edge.Fixture.IsConnectedTo(edge.Pipe)) &&
        _pipe.Document.GetElement(_originalSystemId) is MEPSystem restored &&
        restored.UniqueId == _originalSystemUid &&
        restored.GetTypeId() == _systemType &&
        _pipe.MEPSystem?.GetTypeId() == _systemType &&
        PortsWithoutRemovedEdges() == _expectedPorts;

    /// <summary>
    /// If the pipe stayed in its original system, only the unique id is confirmed. Otherwise the
    /// current write audit must have seen the system added, with a new unique id and the original
    /// type. It must also pass HasOnlyRootsAndHostedCoverings with the pipe as the sole root. A
    /// pipe with no piping system fails.
    /// </summary>
    internal bool EnlistNewSystem(RevitNativePreservation preservation)
    {
        if (_pipe.MEPSystem is not PipingSystem created) return false;
        if (created.Id == _originalSystemId)
            return created.UniqueId == _originalSystemUid;
        var audit = RevitDocumentWriteGuard.CurrentAudit(_pipe.Document);
        // The binder's Complete remains unacknowledged, so the pipe itself
        // is non-native; any document-global audited membership change must
        // drain through the shared verified compensation before our run
        // write is allowed, while the detach and this exact new member are
        // commit-owned.
        if (audit?.WasAdded(created.Id.Value) != true ||
            created.UniqueId == _originalSystemUid ||
            created.GetTypeId() != _systemType ||
            !RevitMepCurveCreator.HasOnlyRootsAndHostedCoverings(
                _pipe.Document, new HashSet<long> { _pipe.Id.Value },
                RevitMepCurveCreator.NetworkMembers(created))) return false;
        preservation!.RecordCreated(created.Id.Value);
        // audit cannot be null here, because a null audit fails the WasAdded test above.
        audit!.ObserveCreatedMepSystem(created, preservation);
        return true;
    }

    /// <summary>
    /// Enlists the captured observations first, then hands Verify to Require.
    /// </summary>
    internal void Enlist(
        RevitNativePreservation preservation,
        RevitNativePreservation.Observation[] observations)
    {
        foreach (var observation in observations) preservation.Enlist(observation);
        preservation.Require(Verify);
    }

    /// <summary>
    /// Skip(1) drops the pipe, leaving only fixtures, each captured with an empty collection.
    /// </summary>
    internal RevitNativePreservation.Observation[] Capture(
        RevitNativePreservation preservation) => _elements.Skip(1)
        .Select(fixture => preservation.Capture(fixture, [])).ToArray();

    /// <summary>
    /// Serialises the physical ports in owner-then-port-id order, including each port's mutually
    /// connected peers. Peers along a cut edge are omitted, so the string does not change across
    /// Disconnect unless something else changed.
    /// </summary>
    private string PortsWithoutRemovedEdges()
    {
        var rows = _elements.SelectMany(element => RevitMepJoints.Connectors(
                element is MEPCurve curve ? curve.ConnectorManager :
                ((FamilyInstance)element).MEPModel?.ConnectorManager)
                .Where(RevitMepJoints.IsPhysical))
            .OrderBy(port => port.Owner.Id.Value).ThenBy(port => port.Id)
            .Select(port => new
            {
                owner = port.Owner.Id.Value, port.Id, domain = port.Domain.ToString(),
                type = port.ConnectorType.ToString(), origin = Point(port.Origin),
                z = Point(port.CoordinateSystem.BasisZ),
                peers = RevitMepJoints.Connected(port)
                    .Where(peer => peer.IsConnectedTo(port) && !Removed(port, peer))
                    .Select(peer => new { element = peer.Owner.Id.Value, port = peer.Id })
                    .OrderBy(peer => peer.element).ThenBy(peer => peer.port).ToArray()
            }).ToArray();
        return JsonSerializer.Serialize(rows);
    }

    /// <summary>
    /// Matches an edge in either orientation, because ports are listed from both the pipe side and
    /// the fixture side.
    /// </summary>
    private bool Removed(Connector port, Connector peer) => _edges.Any(edge =>
        (Same(port, edge.Pipe) && Same(peer, edge.Fixture)) ||
        (Same(port, edge.Fixture) && Same(peer, edge.Pipe)));

    /// <summary>
    /// Identity is owner id plus connector id; object references are not compared.
    /// </summary>
    private static bool Same(Connector a, Connector b) =>
        a.Owner.Id == b.Owner.Id && a.Id == b.Id;

    private static double[] Point(XYZ point) => [point.X, point.Y, point.Z];
}
