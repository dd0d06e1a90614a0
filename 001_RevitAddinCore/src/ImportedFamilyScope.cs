using System.Text.Json;

using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>An entity the round trip keeps but does not build or change, with the reason why and,
/// for an entity reached through hosting, the label of the observed family it hangs from.</summary>
public sealed record ObservedEntity(WireEntity Entity, string Reason, string? Host);

public static class ImportedFamilyScope
{
    /// <summary>The reason given for an observed entity whose ownership property set states none.</summary>
    public const string ObservationReason =
        "Lanlafen AI does not manage imported furniture or other generic families; they are observed and preserved. Make changes in the source model.";

    private const string OwnershipPset = "FennoRa_Ownership";
    private const string ReasonKey = "Reason";
    private const string DesignFamilyPset = "FennoRa_DesignFamily";
    private const string GlobalIdKey = "GlobalId";

    /// <summary>The reason given for an entity hosted, directly or through other hosted entities,
    /// by the observed family labelled <paramref name="host"/>.</summary>
    public static string HostedReason(string host) =>
        "It is hosted by the imported family '" + host + "', or by an element that family hosts. "
            + "Lanlafen AI observes that family and does not build or change it, so Lanlafen AI does not build or change what it hosts either. "
            + "Make changes in the source model.";

    /// <summary>
    /// Everything the round trip keeps but will not build or change, and what makes each one so:
    /// the imported family instances and flex ducts that are observed, and everything hosted on
    /// one of them, recursively.
    ///
    /// <para>A hosted entity names its host by the host's name or by its IfcGlobalId, so both keys
    /// are tried for every observed host.</para>
    /// </summary>
    public static IReadOnlyList<ObservedEntity> ObservedIn(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var observed = new List<ObservedEntity>();
        // Reference equality keeps distinct entities apart even when their records compare equal
        // by value.
        var seen = new HashSet<WireEntity>(ReferenceEqualityComparer.Instance);
        var hosts = new Queue<(WireEntity Entity, string Label)>();

        foreach (var entity in model.Entities)
        {
            var reason = ObservationReasonFor(entity);
            if (reason is null) continue;

            // Roots have no host label; only entities reached through hosting carry one.
            observed.Add(new ObservedEntity(entity, reason, null));
            seen.Add(entity);
            hosts.Enqueue((entity, Label(entity)));
        }

        // With no observed roots nothing can be hosted on one, so the host index is not built.
        if (hosts.Count == 0) return observed;

        // A host key may be either the host's name or its IfcGlobalId; both are looked up.
        var pins = ForwardTranslator.DesiredPinsOf(model);
        // Entities without a non-blank host_id are left out. Looking up a key with no children
        // yields an empty sequence.
        var hostedOn = model.Entities
            .Select(entity => (Entity: entity, Host: HostId(entity)))
            .Where(hosted => hosted.Host is not null)
            .ToLookup(hosted => hosted.Host!, hosted => hosted.Entity, StringComparer.Ordinal);

        while (hosts.TryDequeue(out var host))
        {
            // OfType drops a missing IfcGlobalId and the length check drops an empty name. Names
            // then decides whether the key really refers to this host, so a key that is a name is
            // only followed when it is pinned to this host's name.
            foreach (var key in new[] { host.Entity.Name, ForwardTranslator.TryGetIfcGlobalId(host.Entity) }
                .OfType<string>().Where(key => key.Length > 0 && Names(pins, key, host.Entity)))
            {
                // Where(seen.Add) both filters and records, so each entity is added at most once,
                // even when two keys or two hosts reach it. A hosting cycle therefore ends instead
                // of looping, and an entity already observed in its own right keeps its own
                // reason.
                foreach (var child in hostedOn[key].Where(seen.Add))
                {
                    observed.Add(new ObservedEntity(child, HostedReason(host.Label), host.Label));
                    // The child carries the root's label, not its own, so an entity hosted at any
                    // depth names the observed family at the top of its chain.
                    hosts.Enqueue((child, host.Label));
                }
            }
        }

        return observed;
    }

    /// <summary>Whether <paramref name="key"/> refers to <paramref name="host"/>: by the pinned name
    /// when the key is pinned, and otherwise by the host's IfcGlobalId.</summary>
    private static bool Names(DesiredPins keys, string key, WireEntity host) =>
        keys.NameOf(key) is { } name ? string.Equals(name, host.Name, StringComparison.Ordinal) : string.Equals(key, ForwardTranslator.TryGetIfcGlobalId(host), StringComparison.Ordinal);

    /// <summary>The non-blank <c>host_id</c> an entity's data gives, if any.</summary>
    private static string? HostId(WireEntity entity) =>
        entity.Data.ValueKind == JsonValueKind.Object
            && entity.Data.TryGetProperty("host_id", out var id)
            && id.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(id.GetString())
            ? id.GetString()
            : null;

    /// <summary>What an element calls itself: its name when it has one, and otherwise its
    /// IfcGlobalId, or an empty string when it has neither.</summary>
    public static string Label(WireEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // A whitespace-only name counts as no name.
        return string.IsNullOrWhiteSpace(entity.Name) ? ForwardTranslator.TryGetIfcGlobalId(entity) ?? string.Empty : entity.Name!;
    }

    /// <summary>The reason an entity is observed, or <see langword="null"/> when it is not: the
    /// reason stated in its ownership property set when there is one, and otherwise
    /// <see cref="ObservationReason"/>.</summary>
    public static string? ObservationReasonFor(WireEntity entity)
    {
        var observedIn = ObservedPropertySets(entity);
        if (observedIn is null) return null;

        // A missing, non-string or blank note in the ownership set falls back to the default
        // reason.
        return observedIn.GetValueOrDefault(OwnershipPset)?.GetValueOrDefault(ReasonKey) is { ValueKind: JsonValueKind.String } reason
            && !string.IsNullOrWhiteSpace(reason.GetString())
            ? reason.GetString()
            : ObservationReason;
    }

    /// <summary>
    /// An observed entity with no property sets gets this shared empty map rather than null,
    /// because null means the entity is not observed at all.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> NoPropertySets
        = new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>();

    /// <returns>The property sets of an observed entity, or <see langword="null"/> for an entity
    /// that is not observed: only imported family instances that are neither import placeholders
    /// nor restored design families, and flex ducts, with an IfcGlobalId, are observed.</returns>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>? ObservedPropertySets(WireEntity entity) => entity.Type switch
    {
        "FamilyInstance" when ForwardTranslator.ReadEntityData(entity).Data is FamilyInstance family
            && !string.IsNullOrWhiteSpace(family.IfcGlobalId)
            && !string.IsNullOrWhiteSpace(family.IfcType)
            && !ImportPlaceholderContract.HasMarker(family)
            && !IsRestoredDesignFamily(family) => family.PropertySets ?? NoPropertySets,
        "FlexDuctInstance" when ForwardTranslator.ReadEntityData(entity).Data is FlexDuctInstance duct
            && !string.IsNullOrWhiteSpace(duct.IfcGlobalId) => duct.PropertySets ?? NoPropertySets,
        _ => null,
    };

    /// <returns>Whether a family instance is one Lanlafen AI restored from its own design: its design
    /// family property set carries a GlobalId equal to the instance's IfcGlobalId.</returns>
    public static bool IsRestoredDesignFamily(FamilyInstance family)
    {
        ArgumentNullException.ThrowIfNull(family);

        // An empty IfcGlobalId never matches, so such an instance is never taken for a restored
        // design family.
        return !string.IsNullOrEmpty(family.IfcGlobalId)
            && family.PropertySets is { } sets
            && sets.GetValueOrDefault(DesignFamilyPset)?.GetValueOrDefault(GlobalIdKey) is { ValueKind: JsonValueKind.String } exportGuid
            && string.Equals(exportGuid.GetString(), family.IfcGlobalId, StringComparison.Ordinal);
    }
}

/// <summary>An imported Revit element: its IfcGlobalId, its Revit UniqueId and the reason given for it.</summary>
public sealed record ImportedRevitElement(string IfcGlobalId, string UniqueId, string Reason);
