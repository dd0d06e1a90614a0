/*
 * Holds one document's accepted checkpoint: a design snapshot stored as JSON, the native element
 * inventory, pending deletions, a census of native versions and an operation outcome, along with
 * the wire JSON that carries them. Create builds the payload from live values, and Parse or
 * ParseCurrent read it back from JSON. Both routes run Validate, which rechecks the snapshot,
 * outcome, entries and evidence and returns the project id kept next to the payload. ToJson hands
 * back the stored wire text unchanged, which is what ValidateReplacementOf compares when one
 * checkpoint replaces another.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text;
using System.Security.Cryptography;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The last design and native bindings accepted in one document.
/// Immutable. Every native version is required, including a null entry for an
/// unsaved element.</summary>
public sealed class AcceptedCheckpoint
{
    /// <summary>
    /// These thirteen named hashes are the older wire schema hashes that SupportsSavedVersions
    /// still accepts, each limited to the fingerprint versions listed there.
    /// </summary>
    const string WireBeforeWallTypeMark = "5ff14d56689e9d28b686c0b2da402903fb3d292fbb65390b0d48b80098fbb672";
    const string WireBeforeSlopedGlazing = "f3a8fb8470b6850b820a0d0c98c7b1e8fecf8e592d9cfa41bf37b5714a1b9502";
    const string WireBeforeFamilyBodyBounds = "107f17302808ea959180ea0620fa4d04ebb4081ff2069f4f65d0a9f1cf211bac";
    const string WireBeforeLotLineKinds = "89869f7bc7b4a411f77e9323d69c1330a804cd00b3ed763be90f8e461c883e34";
    const string WireBeforeWindowFireRatings = "aadbb4a809126a6c5243de45857a1b477dcb49d88bac541ae0d6266bf10a48ec";
    const string WireBeforeFlexDuct = "5b5829515cf20a1af3582111950a24748875ca33989c6f1a5e1cb65e9cbd5cd6";
    const string WireBeforeCurtainMullionSlot = "144d4a2cc0703e87b7fc75bf3838ab26c1eb2e4ecbbcee1a71c6fad360bf6fee";
    const string WireBeforeCurtainGridAnchors = "84ede34e425e4cb11cdb7b99bced9e148bfb0f30f194e98a933b0fefe6bb9abf";
    const string WireBeforeCurvedJointQualification = "76494472994204f5508632873a66cdd714c330a63e93d0f9e24de9aadeab201c";
    const string WireBeforeHumanEditOrigin = "23a8700d3544cd19a34c475f1ccf88e67b6a3b62d7179b4092ae87f1c80df1b9";
    const string WireBeforeInapplicableIntentCause = "60a3159f66183d15ccd044b731af6b9619dfdf259a1ec6d83628c3e814e9023e";
    const string WireBeforeModelHistoryWal = "92cd72f7c7a1df3dd4cc6f4d162a07a3ce7889d305900f0eecb9ddbd4a673d7a";
    const string WireBeforeS3DirectUpload = "95e0f93b2036dde1e3103f45317aec10bdac8ef98c2ddd910f46aceff14432cf";

    /// <summary>
    /// The decoded content. Snapshot re-reads its SnapshotJson through CheckedOf on every access
    /// instead of keeping a model object.
    /// </summary>
    readonly AcceptedCheckpointContent _payload;
    /// <summary>
    /// The exact wire text: the caller's string when parsed, the encoder's output when created.
    /// </summary>
    readonly string _json;
    /// <summary>
    /// The snapshot's ProjectId as returned by Validate, computed once at construction.
    /// </summary>
    readonly string _projectId;

    private AcceptedCheckpoint(AcceptedCheckpointContent payload, string json, string projectId)
    {
        _payload = payload;
        _json = json;
        _projectId = projectId;
    }

    public string DocumentKey => _payload.DocumentKey;
    /// <summary>
    /// Each read passes the stored snapshot JSON to CheckedOf with CheckedSnapshot again, so
    /// callers that use the model repeatedly should keep the result.
    /// </summary>
    public ModelSnapshot Snapshot => AcceptedDesignForms
        .CheckedOf(_payload.SnapshotJson, CheckedSnapshot).Model;
    /// <summary>
    /// Read-only wrappers over the payload arrays, so callers cannot change the checkpoint through
    /// these views.
    /// </summary>
    public IReadOnlyList<NativeCheckpointEntry> Inventory => Array.AsReadOnly(_payload.Inventory);
    public IReadOnlyList<NativeCheckpointEntry> PendingDeletions
        => Array.AsReadOnly(_payload.PendingDeletions);
    /// <summary>
    /// A new read-only wrapper is made on each access over the payload's ordinal-keyed dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, Guid?> NativeVersions
        => new ReadOnlyDictionary<string, Guid?>(_payload.NativeVersions);
    public AcceptedCheckpointOutcome Outcome => _payload.Outcome;
    public string? RecoveryContextJson => _payload.RecoveryContextJson;
    public bool FullReadOwed => _payload.FullReadOwed;

    /// <summary>
    /// Scope matches only when the document key, the project id and the branch id are all equal;
    /// the branch is read from the stored snapshot.
    /// </summary>
    public bool MatchesNativeScope(string nativeDocumentKey, ModelSnapshot snapshot)
        => DocumentKey == nativeDocumentKey && _projectId == snapshot.ProjectId
           && Snapshot.BranchId == snapshot.BranchId;

    /// <summary>
    /// The result is "sha256:" followed by 64 lowercase hex digits of the UTF-8 bytes.
    /// </summary>
    public static string SourceHash(string source)
        => SourceHash(Encoding.UTF8.GetBytes(source));

    /// <summary>
    /// Hashes the JsonOf form of the design, the same form Create stores as SnapshotJson.
    /// </summary>
    public static string SourceHash(ModelSnapshot design)
        => SourceHash(AcceptedDesignForms.JsonOf(design));

    /// <summary>
    /// Convert.ToHexString produces uppercase digits, hence ToLowerInvariant.
    /// </summary>
    internal static string SourceHash(ReadOnlySpan<byte> source)
        => "sha256:" + Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();

    public static AcceptedCheckpoint Create(
        string documentKey,
        ModelSnapshot snapshot,
        IReadOnlyList<NativeCheckpointEntry> inventory,
        IReadOnlyDictionary<string, Guid?> nativeVersions,
        AcceptedCheckpointOutcome outcome,
        string? recoveryContextJson = null,
        IReadOnlyList<NativeCheckpointEntry>? pendingDeletions = null,
        bool fullReadOwed = false)
    {
        // The snapshot is checked up front because JsonOf reads it before Validate runs.
        ArgumentNullException.ThrowIfNull(snapshot);
        // Create stamps the current wire schema hash, native read version 2 and fingerprint
        // "fp54:", the values Validate and SupportsSavedVersions require. Inventory and pending
        // deletions are copied into new arrays and the versions into a new ordinal dictionary, so
        // later changes to the caller's collections do not reach the checkpoint.
        var payload = new AcceptedCheckpointContent(
            documentKey,
            AcceptedDesignForms.JsonOf(snapshot),
            [.. inventory],
            new Dictionary<string, Guid?>(nativeVersions, StringComparer.Ordinal),
            outcome,
            "2362f1ad8363da94f688843c58a40986d2512952672fbd48d8bfcc4e5bbc27d4",
            2,
            "fp54:",
            recoveryContextJson,
            pendingDeletions is null ? Array.Empty<NativeCheckpointEntry>() : [.. pendingDeletions],
            fullReadOwed);
        // Validation runs on the assembled payload before encoding. Any inconsistency throws
        // FormatException and no checkpoint is returned.
        var projectId = Validate(payload);
        return new AcceptedCheckpoint(payload, AcceptedCheckpointWire.Encode(payload), projectId);
    }

    /// <summary>Re-accept Revit's CURRENT model as the checkpoint: the inventory and the pane
    /// scope stay, every committed native version is replaced by what Revit reads now, and the
    /// whole operation is restated - a NEW operation id and the already-computed intent digest
    /// of that operation (Revit's current intent stands in for the command the server judged).
    /// For an operation the user finishes in Revit instead of letting it commit.</summary>
    public AcceptedCheckpoint AcceptedAsItIsNow(
        string documentKey,
        IReadOnlyList<NativeCheckpointEntry> inventory,
        IReadOnlyDictionary<string, Guid?> nativeVersions,
        string recoveryContextJson)
    {
        // Checked explicitly because the pending-deletion filter below enumerates it eagerly,
        // before Create is reached.
        ArgumentNullException.ThrowIfNull(nativeVersions);
        // The stored Snapshot and Outcome are reused; only NativeOperationId changes, to a new
        // 32-digit hex id. That new id is why ValidateReplacementOf does not demand identical
        // JSON. FullReadOwed is not passed, so the new checkpoint has it false.
        return Create(
            documentKey,
            Snapshot,
            inventory,
            nativeVersions,
            Outcome with { NativeOperationId = Guid.NewGuid().ToString("N") },
            recoveryContextJson,
            // Only the deletions Revit demonstrably performed: a pending deletion whose
            // version is still in the census is a step of this same restatement and stays
            // owed. Re-accepting clears the rest.
            PendingDeletions.Where(entry => nativeVersions.ContainsKey(entry.NativeUniqueId)).ToList());
    }

    /// <summary>
    /// Returns the stored text rather than a re-encoding, so a parsed checkpoint round-trips
    /// exactly.
    /// </summary>
    public string ToJson() => _json;

    /// <summary>For the add-in's own pane - it reads what it wrote at the current build.</summary>
    public static AcceptedCheckpoint? ParseCurrent(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Returns null only when IsOfAnotherVersion says so. Any other bad input throws
        // FormatException, just as Parse does.
        return ReadValidated(json, ignoreOtherVersion: true);
    }

    // An add-in build before a v2 wire change stamped a version this build cannot name,
    // and returns none at all. That is not damage: the checkpoint was never this build's
    // to keep, and the model still belongs to its project. Anything from this build -
    // including a version 1 field shape this build does not know - must still prove it.
    private static bool IsOfAnotherVersion(JsonElement root)
    {
        // Any root that is not an object with a numeric "version" yields false, so the full read
        // judges it.
        try
        {
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var stamp) ||
                stamp.ValueKind != JsonValueKind.Number)
                return false;
            // When CurrentPayload finds a content object, that object alone decides. It counts as
            // another version if native_read_version is a number other than 2, or if both string
            // stamps are present and SupportsSavedVersions rejects the pair. Example:
            // native_read_version 3 gives true; the current hash with "fp54:" gives false, which
            // leads to full validation.
            var payload = AcceptedCheckpointWire.CurrentPayload(root);
            if (payload is JsonElement content)
                return content.TryGetProperty("native_read_version", out var nativeRead)
                       && nativeRead.ValueKind == JsonValueKind.Number
                       && nativeRead.GetInt32() != 2
                       || content.TryGetProperty("command_fingerprint_version", out var fingerprint)
                       && fingerprint.ValueKind == JsonValueKind.String
                       && content.TryGetProperty("wire_schema_hash", out var wireHash)
                       && wireHash.ValueKind == JsonValueKind.String
                       && !SupportsSavedVersions(wireHash.GetString(), fingerprint.GetString());
            // Without a content object the top-level stamp decides: a non-Int32 number such as
            // 2.5, or any integer but 2, counts as another version.
            return !stamp.TryGetInt32(out var version) || version != 2;
        }
        catch (Exception e) when (
            e is JsonException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Never returns null, because the other-version shortcut is off.
    /// </summary>
    public static AcceptedCheckpoint Parse(string json) => ReadValidated(json, ignoreOtherVersion: false);

    /// <summary>
    /// The current hash and ten older hashes accept any of the sixteen listed fingerprints.
    /// WireBeforeLotLineKinds accepts only "fp36:" and "fp35:", and the last two hashes accept only
    /// "fp35:". Any other hash, null included, is rejected. Example: WireBeforeFlexDuct with
    /// "fp36:" gives false.
    /// </summary>
    private static bool SupportsSavedVersions(string? wire, string? fingerprint)
        => wire switch
        {
            "2362f1ad8363da94f688843c58a40986d2512952672fbd48d8bfcc4e5bbc27d4"
                or WireBeforeS3DirectUpload
                or WireBeforeInapplicableIntentCause
                or WireBeforeModelHistoryWal
                or WireBeforeSlopedGlazing
                or WireBeforeWallTypeMark
                or WireBeforeFamilyBodyBounds
                or WireBeforeCurtainMullionSlot
                or WireBeforeCurtainGridAnchors
                or WireBeforeCurvedJointQualification
                or WireBeforeHumanEditOrigin => fingerprint is
                    "fp54:" or "fp44:" or "fp53:" or "fp43:" or "fp52:" or "fp42:" or "fp47:" or "fp37:" or
                    "fp46:" or "fp36:" or "fp45:" or "fp35:" or "fp41:" or "fp40:" or "fp39:" or "fp38:",
            WireBeforeLotLineKinds => fingerprint is "fp36:" or "fp35:",
            WireBeforeWindowFireRatings or WireBeforeFlexDuct => fingerprint is "fp35:",
            _ => false
        };

    private static AcceptedCheckpoint? ReadValidated(string json, bool ignoreOtherVersion)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // The version check runs before the duplicate check, so other-version text with
            // duplicate fields returns null rather than failing.
            if (ignoreOtherVersion && IsOfAnotherVersion(document.RootElement)) return null;
            // Duplicate field names anywhere in the tree are rejected before decoding, so no field
            // can be read two ways.
            RequireUniqueProperties(document.RootElement);
            var payload = AcceptedCheckpointWire.Decode(document.RootElement);
            var projectId = Validate(payload);
            // Keeps the caller's json string as the wire text.
            return new AcceptedCheckpoint(payload, json, projectId);
        }
        catch (Exception e) when (
            e is JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            throw new FormatException("The accepted native checkpoint cannot be read safely.", e);
        }
    }

    /// <summary>
    /// Both values must match by ordinal string equality.
    /// </summary>
    public bool MatchesOutcome(string nativeOperationId, string intentDigest) =>
        Outcome.NativeOperationId == nativeOperationId && Outcome.IntentDigest == intentDigest;

    /// <summary>True when this accepted state belongs to the given document and that document
    /// now carries the stamp of a different project.</summary>
    public bool IsRetiredBy(string documentKey, string? stampedProjectId)
    {
        // A checkpoint is never retired by a different document.
        if (DocumentKey != documentKey) return false;
        // A stamp that NormalizeStamp turns into null counts as no stamp and retires nothing.
        var stamped = PaneAttachPolicy.NormalizeStamp(stampedProjectId);
        return stamped is not null && _projectId != stamped;
    }

    public void ValidateReplacementOf(AcceptedCheckpoint? previous, string? stampedProjectId = null)
    {
        // With no predecessor there is nothing to check.
        if (previous is null) return;
        // A retirement accepts a new foundation for the same document: only the project
        // the document was stamped with may replace it, and only when the document still
        // carries a stamp proving that project is the rightful owner.
        if (previous.IsRetiredBy(DocumentKey, stampedProjectId) && _projectId == stampedProjectId) return;
        // Otherwise the document and project must stay the same. Reusing the previous native
        // operation id is allowed only with identical wire text, so an outcome written under an id
        // cannot be rewritten.
        if (previous.DocumentKey != DocumentKey || previous._projectId != _projectId ||
            (previous.Outcome.NativeOperationId == Outcome.NativeOperationId &&
             previous.ToJson() != ToJson()))
            throw new FormatException(
                "Checkpoint replacement changes document identity or an immutable operation outcome.");
    }

    /// <summary>
    /// Delegates the census comparison to AcceptedCheckpointRecovery.Compare, passing this
    /// checkpoint.
    /// </summary>
    public AcceptedCheckpointRecovery Recover(
        string documentKey, string projectId, NativeCheckpointCensus census) =>
        AcceptedCheckpointRecovery.Compare(this, documentKey, projectId, census);

    private static string Validate(AcceptedCheckpointContent payload)
    {
        // Uses the same version tests as IsOfAnotherVersion, but here a failure throws instead of
        // returning null.
        if (string.IsNullOrWhiteSpace(payload.DocumentKey) ||
            string.IsNullOrWhiteSpace(payload.SnapshotJson) ||
            payload.Inventory is null || payload.PendingDeletions is null || payload.NativeVersions is null ||
            payload.Outcome is null || payload.NativeReadVersion != 2 ||
            !SupportsSavedVersions(payload.WireSchemaHash, payload.CommandFingerprintVersion))
            throw new FormatException("Checkpoint is missing its document, design, inventory or outcome.");
        // CheckedOf parses the design with CheckedSnapshot; its Model and NamedByDesign are used
        // by the checks below.
        var checkedDesign = AcceptedDesignForms.CheckedOf(payload.SnapshotJson, CheckedSnapshot);
        var model = checkedDesign.Model;
        // The outcome must carry the model's base hash, non-blank ids and digest, and a pending
        // change count of zero or more.
        if (string.IsNullOrWhiteSpace(model.BaseHash) || string.IsNullOrWhiteSpace(model.ProjectId) ||
            model.Entities is null ||
            string.IsNullOrWhiteSpace(payload.Outcome.NativeOperationId) ||
            string.IsNullOrWhiteSpace(payload.Outcome.OperationId) ||
            string.IsNullOrWhiteSpace(payload.Outcome.IntentDigest) ||
            payload.Outcome.AcceptedBaseHash != model.BaseHash ||
            payload.Outcome.PendingChangeCount < 0)
            throw new FormatException("Checkpoint model and immutable outcome do not agree.");
        // A model without an operation id accepts any outcome operation id.
        if (model.OperationId is not null &&
            model.OperationId != payload.Outcome.OperationId)
            throw new FormatException("Checkpoint outcome identifies a different model operation.");
        // Inventory and pending deletions are checked as one list, so uniqueness of ids, names,
        // server keys and design uids spans both sets.
        ValidateEntries([.. payload.Inventory, .. payload.PendingDeletions], payload.NativeVersions);
        // The top-level recovery context may be null or have an empty state; per-entry evidence
        // may not.
        ValidateRecoveryEvidence(payload.RecoveryContextJson, allowEmptyState: true);
        // A pending deletion is the add-in's own element the accepted design NO LONGER names:
        // the inventory still owns it until Revit proves it gone. Both sets together must be
        // disjoint over SourceNames and over native versions.
        var namedByDesign = checkedDesign.NamedByDesign;
        // Rejects a pending deletion whose Owned is false, that lacks destructive evidence, or
        // that the design still names.
        if (payload.PendingDeletions.Any(entry =>
                entry.Owned == false || entry.DestructiveEvidenceJson is null ||
                namedByDesign(entry)))
            throw new FormatException(
                "A pending deletion must be Lanlafen AI's own element the design no longer names, with its deletion evidence.");
        var all = payload.Inventory;
        // Every inventory entry must be named by the design and carry the design uid the snapshot
        // gives its source name. A null uid and an empty uid compare equal, so a null snapshot uid
        // matches a DesignUid of "".
        for (var i = 0; i < all.Length; i++)
        {
            var entry = all[i];
            var designEntity = ElementBindingIdentity.UidForSnapshot(model, entry.SourceName);
            if (namedByDesign(entry) && string.Equals(designEntity ?? "", entry.DesignUid ?? "", StringComparison.Ordinal))
                continue;
            throw new FormatException("Checkpoint inventory does not match the accepted design identity.");
        }
        // Becomes the _projectId the constructor stores.
        return model.ProjectId;
    }

    private static ModelSnapshot CheckedSnapshot(string snapshotJson)
    {
        // Duplicate fields are rejected on the raw text before deserializing.
        RequireUniqueProperties(snapshotJson);
        var snapshot = JsonSerializer.Deserialize<ModelSnapshot>(snapshotJson);
        if (snapshot is null)
            throw new FormatException("Checkpoint model is missing.");
        if (snapshot.Entities is null)
            throw new FormatException("Checkpoint model and immutable outcome do not agree.");
        ElementBindingIdentity.ValidateSnapshot(snapshot);
        return snapshot;
    }

    /// <summary>Whether an inventory entry is one the accepted design still names - by its
    /// element name, or as a command source of the proven-equivalent bindings the reuse
    /// match applies. The single definition both removal paths judge against.</summary>
    internal static Func<NativeCheckpointEntry, bool> NamedByDesign(ModelSnapshot model)
    {
        // The name set is built once and captured. The predicate also requires the binding's
        // server key to equal the entry's.
        var names = DesignNames(model);
        return entry => names.Contains(entry.SourceName) &&
                        ElementBindingIdentity.ForSnapshot(model, entry.SourceName).ServerKey == entry.ServerKey;
    }

    /// <summary>The names a design answers for: its entities' and its commands' source names.</summary>
    internal static HashSet<string> DesignNames(ModelSnapshot model)
    {
        // Entities without names are skipped. Comparison is ordinal, so names that differ only in
        // case are distinct.
        var names = new HashSet<string>(
            model.Entities.Where(entity => entity.Name is not null).Select(entity => entity.Name!),
            StringComparer.Ordinal);
        // Command source names are added, so a name held by a command but by no entity still
        // counts.
        names.UnionWith(ForwardTranslator.CommandsBySourceName(model).Keys);
        return names;
    }

    internal static void ValidateEntries(
        IReadOnlyList<NativeCheckpointEntry> entries,
        IReadOnlyDictionary<string, Guid?> census)
    {
        // A blank id or a Guid.Empty version is rejected, while a null version is allowed, as for
        // an unsaved element.
        var censusIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, version) in census)
        {
            if (string.IsNullOrWhiteSpace(id) || version == Guid.Empty || !censusIds.Add(id))
                throw new FormatException("Native census has blank or duplicate UniqueIds.");
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var uids = new HashSet<string>(StringComparer.Ordinal);
        var serverKeys = new HashSet<string>(StringComparer.Ordinal);
        // Each entry must be in the census, unique by id, name and server key, supported, and have
        // a fingerprint and read evidence. A design uid is optional but must be unique when
        // present.
        foreach (var entry in entries)
        {
            if (entry is null ||
                !censusIds.Contains(entry.NativeUniqueId) ||
                !ids.Add(entry.NativeUniqueId) ||
                string.IsNullOrWhiteSpace(entry.SourceName) ||
                !names.Add(entry.SourceName) ||
                string.IsNullOrWhiteSpace(entry.ServerKey) ||
                !serverKeys.Add(entry.ServerKey) ||
                !entry.Supported ||
                (!string.IsNullOrEmpty(entry.DesignUid) && !uids.Add(entry.DesignUid)) ||
                string.IsNullOrWhiteSpace(entry.AppliedFingerprint) ||
                string.IsNullOrWhiteSpace(entry.ReadEvidenceJson))
                throw new FormatException(
                    "Native inventory is ambiguous, incomplete or unsupported.");
            // Entry evidence may be null, but when present it must hold a non-empty state.
            ValidateRecoveryEvidence(entry.RecoveryEvidenceJson, allowEmptyState: false);
            ValidateRecoveryEvidence(entry.DestructiveEvidenceJson, allowEmptyState: false);
            AcceptedEvidenceForms.CheckRead(entry.ReadEvidenceJson, ValidateReadEvidence);
        }
    }

    private static void ValidateReadEvidence(string json)
    {
        // Read evidence must be a non-empty JSON object, so "{}" fails.
        using var value = JsonDocument.Parse(json);
        RequireUniqueProperties(value.RootElement);
        if (value.RootElement.ValueKind != JsonValueKind.Object ||
            !value.RootElement.EnumerateObject().Any())
            throw new FormatException("Native read evidence must contain measured fields.");
    }

    internal static void ValidateRecoveryEvidence(string? json, bool allowEmptyState)
    {
        // Absent evidence is always accepted.
        if (json is null)
            return;
        if (!AcceptedEvidenceForms.RecoveryHasState(json, ReadRecoveryForm) && !allowEmptyState)
            throw new FormatException(
                "Cold recovery evidence requires a qualified profile and protected native state.");
    }

    private static bool ReadRecoveryForm(string json)
    {
        // The form needs a non-blank string "profile" and an object "state". It returns whether
        // that state has any property, so {"profile":"p","state":{}} yields false.
        using var value = JsonDocument.Parse(json);
        RequireUniqueProperties(value.RootElement);
        if (value.RootElement.ValueKind != JsonValueKind.Object ||
            !value.RootElement.TryGetProperty("profile", out var profile) ||
            profile.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(profile.GetString()) ||
            !value.RootElement.TryGetProperty("state", out var state) ||
            state.ValueKind != JsonValueKind.Object)
            throw new FormatException(
                "Cold recovery evidence requires a qualified profile and protected native state.");
        return state.EnumerateObject().Any();
    }

    internal static void RequireUniqueProperties(string json)
    {
        // Parses the text and hands its root to the element overload.
        using var document = JsonDocument.Parse(json);
        RequireUniqueProperties(document.RootElement);
    }

    /// <summary>
    /// Walks objects and arrays recursively; scalars have nothing to check. Depth is bounded by
    /// JsonDocument's default maximum of 64.
    /// </summary>
    private static void RequireUniqueProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new FormatException("Checkpoint has duplicate JSON fields.");
                RequireUniqueProperties(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray())
                RequireUniqueProperties(item);
    }
}
