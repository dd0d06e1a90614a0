using System.Linq;
using System.Runtime.CompilerServices;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// How a named element is identified in the IFC export the recipe promises.
///
/// <para>Preview's diff keys elements by their design UID, and the IFC exporter writes each element's
/// GlobalId from the authored <c>ifc_guid</c> rather than hashing its name. The IFC exporter hashes the
/// source name WITHOUT its type prefix (<c>GetGlobalIdFromName</c> reads the element name, which Revit
/// strips of the family/type), so matching an export against name-derived GlobalIds is unreliable: it
/// silently reports removal-and-addition pairs as unchanged and stays wrong for elements whose authored
/// GlobalId differs from the name. Verification therefore compares the export's actual GlobalIds to the
/// approved model's declared GlobalIds.
/// </para>
/// <para>Two distinct identities must never be aliased. The readable <b>recipe name</b> remains the
/// canonical <i>source name</i>: validation, the verify key, and the missing / copied / stale authored-GUID
/// classification are all per name and must never be merged across elements. An element's <i>callable</i>
/// identity is the authored <b>ifc_guid</b> when it carries a well-formed one: the exporter advertises that
/// GlobalId, a later model change re-exports the same element under it, and a destructive operation must
/// reach the element by it. The design UID — the brief's stable slot identity, planned for adoption — is
/// recognised only through an owner stamp; it is not yet on the wire.
/// </para>
/// </summary>
/// <remarks>
/// <paramref name="SourceName"/> is what a name-keyed export column carries (in-place joins, material
/// assignment). <paramref name="ServerKey"/> is the key the model carries and that export columns are joined
/// on: the authored GlobalId when the element has one, otherwise the source name. An authored GlobalId may be
/// a document property rather than an element one, so name-keyed join columns never echo it and must match on
/// the name.
/// </remarks>
public sealed record ElementBindingIdentity(string SourceName, string ServerKey, string IfcGlobalId)
{
    /// <summary>
    /// The 64 characters of the IFC base-64 alphabet. A 128-bit UUID takes 22 six-bit digits (132
    /// bits), so the leading digit holds only two bits; that is why IsValidIfcGlobalId limits it to
    /// '0'–'3'.
    /// </summary>
    private const string IfcAlphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>
    /// From sets both values to the authored GlobalId, or sets ServerKey to the source name and
    /// IfcGlobalId to a value derived from that name, so equality stands for "authored".
    /// </summary>
    public bool HasExplicitIfcGlobalId => ServerKey == IfcGlobalId;

    /// <summary>An authored IFC GlobalId is an encoded UUID: 22 characters from the IFC base-64 alphabet.</summary>
    public static bool IsValidIfcGlobalId(string guid) =>
        guid.Length == 22 && guid[0] is >= '0' and <= '3' && guid.All(IfcAlphabet.Contains);

    /// <summary>Identity for a source with at most one authored GlobalId.</summary>
    public static ElementBindingIdentity From(string sourceName, string? ifcGlobalId = null)
    {
        // The name keys every index lookup, so an identity cannot be formed without one.
        ArgumentException.ThrowIfNullOrEmpty(sourceName, nameof(sourceName));
        // With no authored GlobalId (null or empty), ServerKey falls back to the name and the
        // GlobalId is derived from it. The same name therefore yields the same GlobalId on every
        // call.
        if (string.IsNullOrEmpty(ifcGlobalId))
            return new(sourceName, sourceName, IfcGuidEncoder.DeterministicIfcGuidFromName(sourceName));
        // A present but malformed GlobalId throws instead of falling back to the derived one, so a
        // bad authored value is never silently replaced.
        if (!IsValidIfcGlobalId(ifcGlobalId))
            throw new ArgumentException(
                "An explicit IFC GlobalId must be a valid 22-character IFC identifier.", nameof(ifcGlobalId));
        return new(sourceName, ifcGlobalId, ifcGlobalId);
    }

    /// <summary>
    /// Called only for its side effect. It throws InvalidOperationException on a duplicate source
    /// name, GlobalId or design UID, or on an invalid authored GlobalId.
    /// </summary>
    public static void ValidateSnapshot(ModelSnapshot snapshot) => ValidatedIndex(snapshot);

    /// <summary>
    /// Whether an element's GlobalId is this identity's. An element neither owned nor carrying an identity
    /// stamp is judged by its exported GlobalId when this identity has an explicit one; otherwise the
    /// stamped GlobalId decides.
    /// </summary>
    public bool MatchesNativeGlobalId(bool ownedByFennoRa, bool hasIdentityCarrier, string? stampedGlobalId,
        Func<string?> exportGlobalId)
    {
        // A delegate, so the export GlobalId is read only for an element that is neither owned nor
        // carrier-stamped, and only when this identity has an authored GlobalId.
        ArgumentNullException.ThrowIfNull(exportGlobalId);
        // An owned or carrier-bearing element is judged by its stamp even if its export would
        // match. A derived GlobalId is never compared against the export.
        return !(hasIdentityCarrier | ownedByFennoRa) && HasExplicitIfcGlobalId
            ? exportGlobalId() == IfcGlobalId
            : stampedGlobalId == IfcGlobalId;
    }

    /// <summary>
    /// Whether an element's evidence matches this identity: its GlobalId must match, and a carried source
    /// name or design UID, when present, must equal the expected one.
    /// </summary>
    public bool MatchesNativeIdentity(bool ownedByFennoRa, NativeIdentityEvidence evidence,
        Func<string?> exportGlobalId, string? designUid)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // An empty carried source name or UID counts as no evidence, not as a mismatch. A
        // non-empty one must match exactly, so with designUid null any carried UID fails.
        return MatchesNativeGlobalId(ownedByFennoRa, evidence.HasIdentityCarrier, evidence.StampedGlobalId, exportGlobalId)
            && (string.IsNullOrEmpty(evidence.SourceName) || evidence.SourceName == SourceName)
            && (string.IsNullOrEmpty(evidence.Uid) || evidence.Uid == designUid);
    }

    /// <summary>
    /// Keyed by snapshot reference and collected with it. A snapshot must not change after it is
    /// first indexed, because later lookups reuse that first index.
    /// </summary>
    private static readonly ConditionalWeakTable<ModelSnapshot, IdentityIndex> Indices = new();

    /// <summary>
    /// A non-null Error marks the whole snapshot invalid. The partial dictionaries are kept but
    /// never handed out by ValidatedIndex.
    /// </summary>
    private sealed record IdentityIndex(
        Dictionary<string, ElementBindingIdentity> Identities,
        Dictionary<string, string> Uids,
        string? Error);

    private static IdentityIndex ValidatedIndex(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A failed build is cached too, so every later call on the same snapshot throws the same
        // error without rebuilding.
        var index = Indices.GetValue(snapshot, BuildIndex);
        return index.Error is null ? index : throw new InvalidOperationException(index.Error);
    }

    private static IdentityIndex BuildIndex(ModelSnapshot snapshot)
    {
        // Ordinal comparison: names, UIDs and GlobalIds that differ only in case are distinct
        // keys.
        var identities = new Dictionary<string, ElementBindingIdentity>(StringComparer.Ordinal);
        var uids = new Dictionary<string, string>(StringComparer.Ordinal);
        // Holds every identity's GlobalId, authored or derived, so an authored value equal to
        // another element's derived one is also rejected.
        var exportIds = new HashSet<string>(StringComparer.Ordinal);
        // A LIVE design UID must uniquely key its entity: two entities sharing one make the stamped UIDs —
        // the one the Owned/Shared/Stranger classification trusts — ambiguous, and first-wins resolution
        // silently binds whichever matches first. Reject it at model build, like the export id below.
        var entityUids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entity in snapshot.Entities)
        {
            // Unnamed entities get no identity and no UID entry, and their design UID takes no
            // part in the duplicate check.
            if (string.IsNullOrWhiteSpace(entity.Name))
                continue;
            // ElementUidTranslator's exact rule: identity rides the SOURCE ENTITY, and an entity may
            // fan out into several commands (a link and its sub-assemblies). Their UID is the entity's
            // design_uid, falling back to the command name — and the stamp writes each command's parsed
            // UID back to it, so the stamped value below is the same string it carries now.
            var entityUid = ForwardTranslator.FennoRaElementUid(entity.Data);
            // Blank UIDs are exempt from uniqueness, so any number of entities may lack one.
            if (!string.IsNullOrWhiteSpace(entityUid) && !entityUids.Add(entityUid))
                return new(identities, uids, $"Model binding identity is ambiguous: duplicate design UID.");
            uids[entity.Name] = entityUid;
            foreach (var command in ForwardTranslator.ExpandEntity(entity))
            {
                // Only the command carrying the entity's own name receives the authored GlobalId.
                // The other fan-out commands get derived ones, so one authored GlobalId never
                // backs two identities.
                var nativeId = command.SourceName == entity.Name
                    ? ForwardTranslator.TryGetIfcGlobalId(entity) : null;
                // The first error ends the build; later entities are not examined.
                if (AddIdentity(command.SourceName, nativeId, identities, exportIds) is { } error)
                    return new(identities, uids, error);
            }
        }
        return new(identities, uids, null);
    }

    private static string? AddIdentity(string name, string? nativeId,
        Dictionary<string, ElementBindingIdentity> identities, HashSet<string> exportIds)
    {
        // Checked here so an invalid authored value becomes an index error instead of the
        // ArgumentException that From would throw.
        if (nativeId is not null && !IsValidIfcGlobalId(nativeId))
            return $"Model binding identity for '{name}' has an invalid IFC GlobalId.";
        // Names stay canonical source names for copied-GlobalId evidence and diagnostics, even when an
        // explicit GlobalId exists; two names can never alias to one exported element. A separate
        // exporter-produced GlobalId must also stay unique within the document.
        if (identities.ContainsKey(name))
            return $"Model binding identity is ambiguous: duplicate source name '{name}'.";
        var identity = From(name, nativeId);
        // Reached only for a name not yet indexed, so a collision here is between GlobalIds of two
        // different names.
        if (!exportIds.Add(identity.IfcGlobalId))
            return $"Model binding identity is ambiguous: duplicate IFC GlobalId '{identity.IfcGlobalId}'.";
        // Added only after both uniqueness checks pass.
        identities.Add(name, identity);
        return null;
    }

    /// <summary>Identity for <paramref name="sourceName"/> in <paramref name="snapshot"/>.</summary>
    public static ElementBindingIdentity ForSnapshot(ModelSnapshot? snapshot, string sourceName) =>
        snapshot is { } current
            ? ValidatedIndex(current).Identities.GetValueOrDefault(sourceName) ?? From(sourceName)
            : From(sourceName);

    /// <summary>The stable design UID the brief assigned to the declared element. Null when absent.</summary>
    public static string? UidForSnapshot(ModelSnapshot? snapshot, string sourceName) =>
        snapshot is null ? null : ValidatedIndex(snapshot).Uids.GetValueOrDefault(sourceName);

    /// <summary>
    /// Design UIDs requiring placement. A stamped UID that no entity declares yet is still a change:
    /// later ifc_guid/name changes must re-evaluate it instead of being skipped while the stale stamp
    /// remains. The stamp is not adopted twice: declaring a design UID is the compile-gated adoption.
    /// </summary>
    public static IReadOnlyList<(string SourceName, string DesignUid)> UidChanges(
        IReadOnlyDictionary<string, string> stamped,
        ModelSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(stamped);
        ArgumentNullException.ThrowIfNull(current);
        // Throws for an invalid snapshot, like every other lookup.
        var declared = ValidatedIndex(current).Uids;
        var changed = new List<(string SourceName, string DesignUid)>();
        // Only declared entries are walked, so a stamped source that is no longer declared is not
        // reported here.
        foreach (var (source, uid) in declared)
        {
            // A missing stamp, or one that differs under ordinal comparison, is a change. Example:
            // stamped {A:"u1"} against declared {A:"u1", B:"u2"} yields only (B, "u2").
            if (!stamped.TryGetValue(source, out var carried) || carried != uid)
                changed.Add((source, uid));
        }
        return changed;
    }

}
