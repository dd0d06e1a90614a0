using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Resolves the connections between MEP runs and the elements their connectors meet. Runs, fittings and flex ducts are indexed by name and global id;
/// each recorded connection then becomes either a socket claim on a proposed elbow fitting or a pair of joints on the runs it touches.
/// </summary>
public static class MepRunNetwork
{
    /// <summary>Magnitude of the cross product of two end directions above which the ends are not collinear and meet as a bend.</summary>
    public const double BendCrossTolerance = 1e-9;

    /// <summary>Meters: the tolerance within which two connector sizes agree.</summary>
    public const double SizeToleranceMeters = 1e-6;

    /// <summary>Returns <paramref name="commands"/> with each MEP run given its system, joints and system evidence, and each elbow fitting its socket
    /// claims; other commands pass unchanged. Without any run the list itself is returned.</summary>
    public static List<IElementCommand> Attach(List<IElementCommand> commands, ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(model);
        var runCommands = commands.OfType<CreateMepCurveCommand>();
        // With no runs, the caller's own list instance comes back. Otherwise a new list is built.
        if (!runCommands.Any()) return commands;
        var byIntentName = new Dictionary<string, Peer>(StringComparer.Ordinal);
        var systems = new Dictionary<string, MepSystem>(StringComparer.Ordinal);
        var runSystems = new Dictionary<string, string>(StringComparer.Ordinal); // run name → SystemName on its entity
        var taps = new Dictionary<string, List<Connector>>(StringComparer.Ordinal);
        var connections = new List<MepConnection>();
        var commandsByName = new Dictionary<string, CreateMepCurveCommand>(StringComparer.Ordinal);
        // When names are duplicated, the first command is the one used as a peer.
        foreach (var run in runCommands) commandsByName.TryAdd(run.SourceName, run);
        foreach (var entity in model.Entities)
        {
            var data = ForwardTranslator.ReadEntityData(entity).Data;
            var name = entity.Name;
            switch (data)
            {
                // Systems with empty names are ignored, and the first system with a given name
                // wins.
                case MepSystem system when system is { Name.Length: > 0 }:
                    systems.TryAdd(system.Name, system);
                    continue;
                case MepConnection connection:
                    connections.Add(connection);
                    continue;
                // A family is a peer only when it has connectors. Its null Run means it is
                // recorded on the runs it touches but gets no joints of its own.
                case FamilyInstance { Mep.Connectors: { Count: > 0 } } family when name is not null:
                    AddPeer(byIntentName, new Peer(name, null), name, family.Name, family.IfcGlobalId);
                    continue;
                case FlexDuctInstance flex when name is not null:
                    AddPeer(byIntentName, new Peer(name, null), name, flex.Name, flex.IfcGlobalId);
                    continue;
            }
            // A model run is indexed only when a command of the same name is in this batch. Other
            // runs are never resolved as peers.
            if (name is null || !commandsByName.TryGetValue(name, out _)) continue;
            // RunFields coalesces every field to a non-null value, so this match fails only for
            // data that is not a duct, pipe, cable tray or conduit.
            if (RunFields(data) is { Name: { } runName, IfcGlobalId: { } guid, SystemName: { } systemName, TapConnectors: { } tapConnectors })
            {
                var peer = new Peer(name, commandsByName[name]);
                // The entity name, run name and global id all map to this run, and empty keys are
                // skipped. TryAdd keeps whichever entity registered a key first.
                foreach (var key in new[] { name, runName, guid }.Where(key => key.Length > 0)) byIntentName.TryAdd(key, peer);
                runSystems[name] = systemName;
                taps[name] = tapConnectors;                          // end index 2 + n = n-th tap
            }
        }

        var joints = new Dictionary<string, List<MepRunJoint>>(StringComparer.Ordinal);
        // Elbow fittings proposed in this batch: a connection touching one becomes a socket claim on that fitting, not a run joint.
        var fittings = commands.OfType<CreateRoutedPipeElbowCommand>().Select(fitting => fitting.SourceName).ToHashSet(StringComparer.Ordinal);
        var socketClaims = new Dictionary<string, List<(int SocketIndex, ReviewedPipeEnd)>>(StringComparer.Ordinal);
        foreach (var connection in connections)
        {
            var a = byIntentName.GetValueOrDefault(connection.A.ElementId);
            var b = byIntentName.GetValueOrDefault(connection.B.ElementId);
            var aIndex = (int)connection.A.ConnectorIndex;
            var bIndex = (int)connection.B.ConnectorIndex;
            var aIsFitting = a is not null && fittings.Contains(a.SourceName);
            // The fitting test runs before the null test, so a connection to a proposed elbow
            // still yields a claim when the other element is not resolved, with an empty name and
            // socket -1.
            if (aIsFitting || (b is not null && fittings.Contains(b.SourceName)))
            {
                // When both ends are proposed elbows, only A receives the claim.
                var (fitting, fitIndex, otherPeer, otherIndex) = aIsFitting ? (a, aIndex, b, bIndex) : (b, bIndex, a, aIndex);
                if (!socketClaims.TryGetValue(fitting!.SourceName, out var claims)) socketClaims[fitting.SourceName] = claims = [];
                // Socket = the fitting's own connector index while the other end is a pipe run's endpoint (0 or 1); anything else claims no socket.
                claims.Add((otherPeer?.Run?.Kind == "pipe" && otherIndex is 0 or 1 ? fitIndex : -1, new ReviewedPipeEnd(otherPeer?.SourceName ?? "", otherIndex)));
                continue;
            }
            // A connection with either end unresolved produces no joint.
            if (a is null || b is null) continue;
            // Each connection is recorded from both sides, so two runs that meet each get a joint.
            AddJoint(joints, a, aIndex, b, bIndex, taps);
            AddJoint(joints, b, bIndex, a, aIndex, taps);
        }
        return commands.Select(command => command switch
        {
            CreateMepCurveCommand run =>
                run with { System = SystemOf(runSystems.GetValueOrDefault(run.SourceName, ""), systems), Joints = new(joints.GetValueOrDefault(run.SourceName)?.ToArray()), SystemEvidence = SystemEvidenceOf(run, runSystems.GetValueOrDefault(run.SourceName, ""), systems) },
            CreateRoutedPipeElbowCommand fitting => fitting.WithSockets(socketClaims.GetValueOrDefault(fitting.SourceName)),
            _ => command,
        }).ToList();
    }

    /// <summary>The decision for a run's <paramref name="index"/>th connector. Two run endpoints whose directions are not collinear, or point the same
    /// way, meet as an elbow; collinear ends are a transition when the sections differ and a plain connection otherwise.</summary>
    /// <remarks>A tap connector (index 2 or above) or a peer tap yields a takeoff; a tap meeting a peer run's tap is unsupported. A run endpoint meeting a
    /// non-run peer is a connection.</remarks>
    public static MepJointKind KindOf(CreateMepCurveCommand run, int index, CreateMepCurveCommand? peer, int peerIndex)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Here "fitting" means this run's own connector is a tap, and "other" means the far side
        // is a tap or not a run at all.
        bool fitting = index >= 2, other = peer is null || peerIndex >= 2;
        if (fitting && other) return peer is null ? MepJointKind.Takeoff : MepJointKind.Unsupported;
        if (fitting || (peer is not null && other)) return MepJointKind.Takeoff;       // each run owns its own open end
        if (peer is null) return MepJointKind.Connect;
        var out1 = EndDirection(run, index);
        var out2 = EndDirection(peer, peerIndex);
        // Negating the peer's outward direction makes two ends that face each other across a
        // straight joint parallel. For example, a run along +X ending at connector 1 gives
        // (1,0,0), and a peer starting there along +X gives out2 (-1,0,0), so away2 is (1,0,0):
        // cross is 0 and dot is 1.
        var away2 = new PointXYZ(-out2.X, -out2.Y, -out2.Z);
        double cx = out1.Y * away2.Z - out1.Z * away2.Y, cy = out1.Z * away2.X - out1.X * away2.Z, cz = out1.X * away2.Y - out1.Y * away2.X;
        double cross = Math.Sqrt((cx * cx) + (cy * cy) + (cz * cz));
        double dot = (out1.X * away2.X) + (out1.Y * away2.Y) + (out1.Z * away2.Z);
        // The tolerance is absolute on unit vectors, so any measurable angle counts as a bend. A
        // 90° turn gives cross 1, and ends pointing the same way give dot -1.
        if (cross > BendCrossTolerance || dot < 0) return MepJointKind.Elbow;
        return run.SectionDiffers(peer) ?  MepJointKind.Transition : MepJointKind.Connect;  // different section: a reducer/enlarger on the straight
    }

    private static void AddPeer(Dictionary<string, Peer> peers, Peer peer, params string?[] keys)
    {
        foreach (var key in keys.OfType<string>().Where(key => key.Length > 0)) peers.TryAdd(key, peer);
    }

    private static void AddJoint(
        Dictionary<string, List<MepRunJoint>> joints,
        Peer self,
        int index,
        Peer peer,
        int peerIndex,
        Dictionary<string, List<Connector>> taps)
    {
        // Only runs receive joints, and a tap connector with no known position is dropped.
        if (self.Run is not { } run
            || ConnectorPoint(run, index, taps.GetValueOrDefault(run.SourceName)) is not { } at) return;
        if (!joints.TryGetValue(run.SourceName, out var list)) joints[run.SourceName] = list = [];
        list.Add(new(index, peer.SourceName, peerIndex, peer.Run is not null, KindOf(run, index, peer.Run, peerIndex), at));
    }

    /// <summary>The unit direction along a run's own axis, leaving through <paramref name="index"/>.</summary>
    /// <returns>Unit vector pointing from the run's other end out through the connector.</returns>
    private static PointXYZ EndDirection(CreateMepCurveCommand run, int index)
    {
        // Index 0 reverses the run so the vector leaves through the start. Any other index is
        // treated as the end, and KindOf only calls this for indices 0 and 1.
        var (from, to) = index == 0 ? (run.EndMeters, run.StartMeters) : (run.StartMeters, run.EndMeters);
        double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
        double length = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        return new(dx / length, dy / length, dz / length);
    }

    /// <summary>
    /// Tap n sits at index 2 + n, so index 3 reads taps[1]. Tap X and Y are used as given, but Z is
    /// offset from the run's level elevation, and a missing Z puts the tap at that elevation. An
    /// index past the tap list yields null.
    /// </summary>
    private static PointXYZ? ConnectorPoint(CreateMepCurveCommand run, int index, List<Connector>? taps) => index switch
    {
        0 => run.StartMeters,
        1 => run.EndMeters,
        _ when taps is not null && index - 2 is int tap && tap < taps.Count
            => new(taps[tap].Origin.X, taps[tap].Origin.Y, run.LevelElevationMeters + (taps[tap].Origin.Z ?? 0)),
        _ => null,
    };

    /// <summary>
    /// An unknown system name still yields a system, classified NotStated with an empty type name.
    /// An empty name yields no system.
    /// </summary>
    private static MepRunSystem? SystemOf(string name, Dictionary<string, MepSystem> systems) =>
        name.Length == 0 ? null : new(name,
            systems.TryGetValue(name, out var system) ? system.Classification ?? default : MepSystemClassification.NotStated,
            systems.TryGetValue(name, out var s) ? s.SystemTypeName ?? "" : "");

    /// <summary>The evidence stamps for the run's system pset, planned only for line runs whose system may be authored.</summary>
    private static EvidenceStampPlan? SystemEvidenceOf(CreateMepCurveCommand run, string name, Dictionary<string, MepSystem> systems) =>
        run.Curve is MepCurveKind.Duct && systems.TryGetValue(name, out var system) && MepSystemOwnership.MayBeAuthored(system)
            && EvidencePsetStamps.Plan(EvidencePsets.DuctSystem, system.PropertySets?.GetValueOrDefault("FennoRa_DuctSystem")) is { } plan
                ? plan : null;

    private static (string Name, string IfcGlobalId, string SystemName, List<Connector> TapConnectors)? RunFields(WireEntityData data) => data switch
    {
        DuctInstance { } d => (d.Name ?? "", d.IfcGlobalId ?? "", d.SystemName ?? "", (d.TapConnectors ?? []).ToList()),
        PipeInstance { } p => (p.Name ?? "", p.IfcGlobalId ?? "", p.SystemName ?? "", (p.TapConnectors ?? []).ToList()),
        CableTrayInstance { } t => (t.Name ?? "", t.IfcGlobalId ?? "", t.SystemName ?? "", (t.TapConnectors ?? []).ToList()),
        ConduitInstance { } c => (c.Name ?? "", c.IfcGlobalId ?? "", c.SystemName ?? "", (c.TapConnectors ?? []).ToList()),
        _ => null,
    };

    private sealed record Peer(string SourceName, CreateMepCurveCommand? Run);
}
