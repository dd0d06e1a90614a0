using System.Linq;
using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// A live duct/pipe connector expressed for the reader: which end, the mutual Id
/// when the peer is this plugin's own pipe, and its location. Revit-free so the
/// reader's decisions are tested without connectors.
/// </summary>
public readonly record struct MepReadJoint(
    int ConnectorIndex, string Peer, PointXYZ AtMeters);

/// <summary>
/// The pure half of duct/pipe reading-back: which values land on the wire and
/// which joints count as joints. The model-touching half (reading connectors off
/// the element) lives in the executor.
/// </summary>
public static class MepNetworkReadback
{
    public const string SystemField = "system";
    public const string JointsField = "joints";

    /// <summary>
    /// The live system with its IFC global id, which must not be blank.
    /// </summary>
    public static Dictionary<string, object?> SystemValue(
        string name, string systemTypeName, string classification, string ifcGlobalId)
    {
        // Throws for a null, empty or whitespace id rather than writing one out.
        ArgumentException.ThrowIfNullOrWhiteSpace(ifcGlobalId);
        return new()
        {
            ["name"] = name,
            ["system_type_name"] = systemTypeName,
            ["classification"] = classification,
            ["ifc_global_id"] = ifcGlobalId,
        };
    }

    /// <summary>
    /// The realized joints: the live end connectors (index 0 and 1) as read, then
    /// the ids of every pipe actually built at this end — distinct and sorted
    /// ordinally, so the list itself is never a reporting artifact.
    /// </summary>
    public static Dictionary<string, object?> JointsValue(
        IEnumerable<MepReadJoint> ends, IEnumerable<string> builtPeers) => new()
    {
        ["ends"] = ends
            .Where(end => end.ConnectorIndex is 0 or 1)
            .Select(end => (object?)new Dictionary<string, object?>
            {
                // Only end connectors 0 and 1 are kept; other indexes are dropped, and ends keep
                // their input order.
                ["connector_index"] = end.ConnectorIndex,
                ["peer"] = end.Peer,
                ["at"] = new Dictionary<string, object?>
                {
                    ["x"] = end.AtMeters.X,
                    ["y"] = end.AtMeters.Y,
                    ["z"] = end.AtMeters.Z,
                },
            }).ToList(),
        ["built_peers"] = builtPeers
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Cast<object?>().ToList(),
    };

    /// <summary>
    /// True when the written run is a duct or pipe, a live system type was read,
    /// and it differs from the system type the written command resolves to.
    /// </summary>
    public static bool SystemTypeIsPersons(
        IReadOnlyList<MepTypeCandidate> systemTypes, CreateMepCurveCommand written, string liveSystemType)
    {
        ArgumentNullException.ThrowIfNull(written);
        // Only duct and pipe have an unstated classification. An empty live type means none was
        // read. A written system that resolves to no type (null) counts as differing from any
        // non-empty live type.
        return MepRevitChoices.UnstatedClassification(written.Curve) != null
            && liveSystemType.Length > 0
            && MepRevitChoices.SystemType(systemTypes, written.System, written.Curve) != liveSystemType;
    }

    /// <summary>
    /// The built keys of the written run's joint peers, skipping peers without
    /// one; empty when nothing was written.
    /// </summary>
    public static IEnumerable<string> BuiltPeers(
        CreateMepCurveCommand? written, Func<string, string?> builtKey)
    {
        ArgumentNullException.ThrowIfNull(builtKey);
        if (written != null)
        {
            // Lazy: builtKey runs only when the result is enumerated, and null keys are dropped by
            // OfType.
            return written.Joints
                .Select(joint => builtKey(joint.PeerSourceName))
                .OfType<string>();
        }
        return Array.Empty<string>();
    }
}
