/*
 * Holds one element's observation, as produced by DependencyReach.Walk and indexed by
 * DependencyImpactIndex.Build, which drops self-references from Dependencies.
 */
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// A null RelationshipToken marks the relationship as changed; a null NativeUniqueId leaves the
/// stored generation absent.
/// </summary>
public sealed record DependencyNode(
    long ElementId,
    IReadOnlyCollection<long> Dependencies,
    string RelationshipToken = "",
    bool HoldOnSelfChange = false,
    bool Opaque = false,
    IReadOnlyDictionary<string, string>? Roles = null,
    string? NativeUniqueId = null);
