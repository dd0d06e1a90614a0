using System.Runtime.CompilerServices;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The snapshot's declared removals. <c>For</c> is the single
/// declared-removals-applicability test: a declaration applies only when its
/// project, branch and content revision match the snapshot's own, and the
/// snapshot carries a project, a branch and a positive revision.
/// <c>AuthorizedBindings</c>, <c>SupersededRails</c>, <c>LevelNames</c>,
/// <c>DeclaredRekeys</c>, and <c>Rekeys</c> compose it; one named function,
/// not several inline copies.
/// </summary>
public static class RemovalDeclarations
{
    public static IReadOnlyList<RemovedEntity> For(ModelSnapshot snapshot)
    {
        DeclaredRemovals? declared = snapshot.DeclaredRemovals;
        // A missing project or branch, or a null, zero or negative revision, disables every
        // declaration, as does any mismatch with the snapshot's own values.
        if (declared is null
            || string.IsNullOrWhiteSpace(snapshot.ProjectId)
            || string.IsNullOrWhiteSpace(snapshot.BranchId)
            || snapshot.ContentRevision is not > 0
            || declared.ProjectId != snapshot.ProjectId
            || declared.BranchId != snapshot.BranchId
            || declared.ContentRevision != snapshot.ContentRevision)
        {
            return [];
        }
        return declared.Entities;
    }

    /// <summary>
    /// Bound names whose deletion the snapshot's declared removals
    /// authorize. Only forward-created entity types count; rail removals
    /// superseded by a stair and re-keyed removals are left out. A
    /// non-fan-out removal whose Guid is still present in the snapshot is
    /// exempt; a fan-out removal counts only while its exact name and Guid
    /// are still bound in the snapshot.
    /// </summary>
    public static IReadOnlySet<string> AuthorizedBindings(
        ModelSnapshot snapshot, ISet<string> boundNames)
    {
        // Present-by-Guid exemption: a removal whose Guid is still present
        // in the snapshot was renamed — never authorize destroying a live
        // forward-created entity, whatever its declared name says.
        HashSet<string> presentGuids = PresentGuids(snapshot);
        var stillDeleted = new HashSet<string>(StringComparer.Ordinal);
        // Name and Guid of every named snapshot entity: a fan-out removal is
        // authorized only while this exact identity is still bound.
        var boundIdentities = snapshot.Entities
            .Where(entity => entity.Name is not null)
            .Select(entity => (entity.Name, GuidOf(entity)))
            .ToHashSet();
        foreach (RemovedEntity removal in Removals(snapshot))
        {
            if (string.IsNullOrWhiteSpace(removal.Name)
                || !EntityTypeOwnership.ForwardCreated.Contains(removal.EntityType))
            {
                continue;
            }
            // The removal's Guid is compared as given, so a fan-out removal with a null Guid
            // matches only a named entity that carries no Guid.
            if (removal.FanOut == true
                && !boundIdentities.Contains((removal.Name, removal.IfcGlobalId)))
            {
                continue;
            }
            // A null or empty Guid grants no exemption, so such a removal is authorized by name
            // alone.
            if (removal.FanOut != true
                && removal.IfcGlobalId is { Length: > 0 } guid && presentGuids.Contains(guid))
            {
                continue;
            }
            stillDeleted.Add(removal.Name);
            // A removed grid or stair also takes the names of the commands
            // its previous form expanded to.
            foreach (WireEntity previous in removal.PreviousEntities ?? [])
            {
                if (previous.Name == removal.Name && previous.Type is "Grid" or "Stair")
                {
                    // Expanded names join the set unfiltered; the intersection below drops any
                    // that are not bound.
                    stillDeleted.UnionWith(ForwardTranslator.ExpandEntity(previous)
                        .Select(command => command.SourceName));
                }
            }
        }
        // Only names that are actually bound can be authorized.
        stillDeleted.IntersectWith(boundNames);
        return stillDeleted;
    }

    /// <summary>
    /// Names of the railings the snapshot declares superseded by the stair
    /// <paramref name="stairName"/>; empty when there are none.
    /// </summary>
    public static IReadOnlySet<string> SupersededRails(ModelSnapshot snapshot, string stairName)
    {
        // The key must equal a declaration's SupersededByStair value exactly, using ordinal
        // comparison.
        if (!SupersededRailsByStair.GetValue(snapshot, IndexSupersededRails).TryGetValue(
                stairName, out HashSet<string>? supersededRails))
        {
            // One shared empty set answers every miss.
            return EmptyNames;
        }

        // This is the cached set shared by every caller for the same snapshot; mutating it through
        // a cast would change later answers.
        IReadOnlySet<string> result = supersededRails;
        return result;
    }

    private static Dictionary<string, HashSet<string>> IndexSupersededRails(ModelSnapshot snapshot)
    {
        var byStair = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Keyed on the declared rail entity and its declared stair target
        // only — never on a naming-convention match.
        foreach (RemovedEntity declaration in For(snapshot))
        {
            // Only railing instances that have a name and a non-empty stair target are indexed.
            if (declaration.SupersededByStair is { Length: > 0 } stairGuid
                && declaration.EntityType is "RailingInstance"
                && !string.IsNullOrWhiteSpace(declaration.Name))
            {
                if (!byStair.TryGetValue(stairGuid, out HashSet<string>? entries))
                {
                    entries = new HashSet<string>(StringComparer.Ordinal);
                    byStair[stairGuid] = entries;
                }

                entries.Add(declaration.Name);
            }
        }

        return byStair;
    }

    /// <summary>
    /// Declared rekeys of forward-created entities: each pairs a removed
    /// name that is no longer present in the snapshot with the present
    /// name it was re-keyed to. Cached per snapshot.
    /// </summary>
    public static IReadOnlyList<(string Name, string Guid)> DeclaredRekeys(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return DeclaredRekeysBySnapshot.GetValue(snapshot, IndexDeclaredRekeys);
    }

    private static IReadOnlyList<(string Name, string Guid)> IndexDeclaredRekeys(ModelSnapshot snapshot)
    {
        // Skips building the name set when no declaration re-keys anything.
        if (!For(snapshot).Any(declaration
                => declaration.RekeyedTo is { Length: > 0 }))
        {
            return [];
        }

        var present = snapshot.Entities.Select(entity => entity.Name)
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        // The Guid slot holds the RekeyedTo value, which is matched against snapshot entity names.
        // A removed name that is still present means no re-key took place.
        return [.. For(snapshot)
            .Where(rekey => rekey.RekeyedTo is { Length: > 0 } target
                && present.Contains(target)
                && !string.IsNullOrWhiteSpace(rekey.Name)
                && !present.Contains(rekey.Name)
                && EntityTypeOwnership.ForwardCreated.Contains(rekey.EntityType))
            .Select(rekey => (Name: rekey.Name, Guid: rekey.RekeyedTo!))]; // guarded by the Where predicates
    }

    /// <summary>
    /// Each declared pairing in <see cref="DeclaredRekeys(ModelSnapshot)" />
    /// whose removed name is bound with the same kind the re-keyed snapshot
    /// entity parses to, and whose target is not yet bound. Any kind
    /// mismatch fails closed: the declaration is discarded. Each target is
    /// claimed at most once. Order: declaration order.
    /// </summary>
    public static IReadOnlyList<(string Name, string Guid)> Rekeys(
        ModelSnapshot snapshot, Func<string, string?> boundKindOf)
    {
        ArgumentNullException.ThrowIfNull(boundKindOf);
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        // claimed.Add runs last in the chain, so a pairing rejected on kind or on an already-bound
        // target never uses up its target. Example: with A→X then B→X both passing, only A is
        // kept. The set is local, so claims start empty on every call.
        return [.. KindedRekeysBySnapshot.GetValue(snapshot, IndexKindedRekeys)
            .Where(rekey => boundKindOf(rekey.Name) == rekey.Kind
                && boundKindOf(rekey.Guid) is null
                && claimed.Add(rekey.Guid))
            .Select(rekey => (rekey.Name, rekey.Guid))];
    }

    private static IReadOnlyList<(string Name, string Guid, string Kind)>
        IndexKindedRekeys(ModelSnapshot snapshot)
    {
        if (DeclaredRekeys(snapshot) is not { Count: > 0 } declared)
        {
            return [];
        }

        // The declared targets, walked in snapshot entity order: first
        // occurrence per target wins, so the kind map is a pure function of
        // (snapshot, declarations).
        var targetGuids = declared.Select(rekey => rekey.Guid)
            .ToHashSet(StringComparer.Ordinal);
        var kinds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (WireEntity entity in snapshot.Entities)
        {
            // First occurrence wins, so a later entity with the same name cannot change a target's
            // kind.
            if (entity.Name is { } guid && targetGuids.Contains(guid) && !kinds.ContainsKey(guid))
            {
                IElementCommand? parsed = ForwardTranslator.TryParse(entity);
                if (parsed is not null)
                {
                    kinds[guid] = parsed.Kind;
                }
            }
        }

        var results = new List<(string Name, string Guid, string Kind)>();
        foreach ((string name, string guid) in declared)
        {
            // A target that no entity parses has no kind, so its declaration is dropped.
            if (kinds.TryGetValue(guid, out string? kind))
            {
                results.Add((name, guid, kind));
            }
        }
        return results;
    }

    /// <summary>
    /// Names of the declared level removals, in Revit form, case-insensitive.
    /// A level whose Guid is still present in the snapshot is left out.
    /// </summary>
    public static IReadOnlySet<string> LevelNames(ModelSnapshot snapshot)
    {
        // A deleted level is erased only when no entity in the snapshot
        // still carries its Guid.
        HashSet<string> presentGuids = PresentGuids(snapshot);

        return Removals(snapshot)
            .Where(entity => entity is
            {
                EntityType: "Level",
                IfcGlobalId: var guid
            } && !string.IsNullOrWhiteSpace(entity.Name)
                && (guid is not { Length: > 0 } || !presentGuids.Contains(guid)))
            .Select(entity => RevitName.FromDsl(entity.Name).Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stair-superseded and re-keyed removals are answered by SupersededRails and Rekeys, not
    /// treated as plain removals.
    /// </summary>
    private static IEnumerable<RemovedEntity> Removals(ModelSnapshot snapshot)
        => For(snapshot).Where(removal => removal.SupersededByStair is null
            && removal.RekeyedTo is null);

    /// <summary>
    /// Empty Guids are left out, so an empty declared Guid never counts as present.
    /// </summary>
    private static HashSet<string> PresentGuids(ModelSnapshot snapshot)
        => snapshot.Entities.Select(GuidOf).Where(
            guid => !string.IsNullOrEmpty(guid)).Select(guid => guid!).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Null when Data is not an object, lacks the property, or holds a non-string or an empty
    /// string; for example, {"ifc_global_id": 5} gives null.
    /// </summary>
    private static string? GuidOf(WireEntity entity)
        => entity.Data.ValueKind == JsonValueKind.Object
            && entity.Data.TryGetProperty("ifc_global_id", out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString() is { Length: > 0 } guid ? guid : null
            : null;

    /// <summary>
    /// Caches are keyed by snapshot reference and built on first query, so a snapshot changed
    /// afterwards keeps its old answers; entries go when the snapshot is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ModelSnapshot, Dictionary<string, HashSet<string>>>
        SupersededRailsByStair = new();

    private static readonly IReadOnlySet<string> EmptyNames
        = new HashSet<string>(StringComparer.Ordinal);

    private static readonly ConditionalWeakTable<ModelSnapshot, IReadOnlyList<(string Name, string Guid)>>
        DeclaredRekeysBySnapshot = new();

    private static readonly ConditionalWeakTable<ModelSnapshot, IReadOnlyList<(string Name, string Guid, string Kind)>>
        KindedRekeysBySnapshot = new();
}
