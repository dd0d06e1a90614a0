using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// What a saved native checkpoint's recovery would post: the person's measured field changes,
/// deletions and supported additions since the accepted checkpoint, or the reason none may be
/// posted. Built once per recovery from <see cref="AcceptedCheckpointRecovery"/>.
/// </summary>
public sealed record SavedCheckpointDelta
{
    public const string UnsupportedAdditionReason =
        "A new native element has no supported recovered addition; preserve it and review its scope and identity.";

    private AcceptedCheckpoint? _checkpoint;

    private SavedCheckpointDelta(AcceptedCheckpoint? checkpoint) => _checkpoint = checkpoint;

    /// <summary>Null when the delta may be posted; otherwise why it is held.</summary>
    public string? Reason { get; init; }

    /// <summary>The native elements the hold concerns.</summary>
    public IReadOnlyList<string> HoldNativeUniqueIds { get; init; } = Array.Empty<string>();

    /// <summary>Whether a person may explicitly accept the hold.</summary>
    public bool AcceptableByPerson { get; init; }

    /// <summary>Accepted elements whose measured fields differ from the checkpoint's read.</summary>
    public IReadOnlyList<SavedCheckpointChange> Changes { get; init; } = Array.Empty<SavedCheckpointChange>();

    /// <summary>
    /// Accepted elements Revit gave a new version while every measured field reads as accepted:
    /// regenerated, nothing to post.
    /// </summary>
    public IReadOnlyList<NativeCheckpointEntry> Regenerated { get; init; } = Array.Empty<NativeCheckpointEntry>();

    /// <summary>Accepted elements no longer in the document.</summary>
    public IReadOnlyList<NativeCheckpointEntry> Deleted { get; init; } = Array.Empty<NativeCheckpointEntry>();

    /// <summary>Native additions with retained source authority.</summary>
    public IReadOnlyList<SavedCheckpointAddition> Additions { get; init; } = Array.Empty<SavedCheckpointAddition>();

    /// <summary>The checkpoint still owed a full read, so the delta is a reopen difference.</summary>
    public bool FromOwedCheckpoint { get; init; }

    /// <summary>Nothing to post and nothing held.</summary>
    public bool PostsNothing => Reason is null && Changes.Count == 0 && Deleted.Count == 0 && Additions.Count == 0;

    public static SavedCheckpointDelta Create(
        AcceptedCheckpoint checkpoint,
        AcceptedCheckpointRecovery plan,
        IReadOnlyList<SavedCheckpointAddition> additions,
        Func<NativeCheckpointEntry, WallOpeningOriginEvidence?>? openingOriginEvidence)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(additions);
        // A plan that may not reconcile carries its own reason and ids; nothing is measured.
        if (plan.State is CheckpointRecoveryState.Hold or CheckpointRecoveryState.Retired
            or CheckpointRecoveryState.Refused)
            return new SavedCheckpointDelta(checkpoint)
            {
                Reason = plan.Reason ?? SavedCheckpointRecovery.UnreadableCheckpointReason,
                HoldNativeUniqueIds = plan.HoldNativeUniqueIds,
                AcceptableByPerson = plan.AcceptableByPerson,
                FromOwedCheckpoint = checkpoint.FullReadOwed,
            };

        // Every addition the census found must have one supported retained authority.
        var byNativeId = additions.GroupBy(addition => addition.NativeUniqueId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var unsupported = plan.AddedNativeUniqueIds
            .Where(id => !byNativeId.TryGetValue(id, out var found) || found.Length != 1 || !found[0].IsSupported)
            .ToArray();
        if (unsupported.Length > 0)
            return new SavedCheckpointDelta(checkpoint)
            {
                Reason = UnsupportedAdditionReason,
                HoldNativeUniqueIds = unsupported,
                AcceptableByPerson = true,
                FromOwedCheckpoint = checkpoint.FullReadOwed,
            };

        var accepted = checkpoint.Inventory.ToDictionary(entry => entry.NativeUniqueId, StringComparer.Ordinal);
        var changes = new List<SavedCheckpointChange>();
        var regenerated = new List<NativeCheckpointEntry>();
        foreach (var native in plan.Changed)
        {
            // Only fields whose reading differs are the person's change; a version bump that
            // left every reading alone posts nothing.
            var fields = accepted.TryGetValue(native.NativeUniqueId, out var before)
                ? ChangedFields(before.ReadEvidenceJson, native.ReadEvidenceJson)
                : ReadFields(native.ReadEvidenceJson);
            if (fields.Count > 0) changes.Add(new SavedCheckpointChange(native, fields));
            else regenerated.Add(native);
        }

        var delta = new SavedCheckpointDelta(checkpoint)
        {
            Changes = changes.AsReadOnly(),
            Regenerated = regenerated.AsReadOnly(),
            Deleted = plan.Deleted,
            Additions = plan.AddedNativeUniqueIds.Select(id => byNativeId[id][0]).ToArray(),
            FromOwedCheckpoint = checkpoint.FullReadOwed,
        };
        return SavedCheckpointOpeningOrigins.Project(checkpoint, delta, openingOriginEvidence);
    }

    /// <summary>The element names a server outcome may use for an entry: its source name and server key.</summary>
    public static IEnumerable<string> Names(NativeCheckpointEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        yield return entry.SourceName;
        if (entry.ServerKey != entry.SourceName) yield return entry.ServerKey;
    }

    /// <summary>Whether no entity of the model goes by a name of any of the entries.</summary>
    public static bool DeletionsAbsentFrom(ModelSnapshot serverModel, IReadOnlyList<NativeCheckpointEntry> deleted)
    {
        ArgumentNullException.ThrowIfNull(serverModel);
        var names = EntityNames(serverModel);
        return deleted.All(entry => !Names(entry).Any(names.Contains));
    }

    /// <summary>
    /// Whether a model on the checkpoint's branch already holds every effect, so adopting it
    /// posts nothing.
    /// </summary>
    public bool AlreadyReflectedBy(ModelSnapshot serverModel)
    {
        ArgumentNullException.ThrowIfNull(serverModel);
        return _checkpoint is { } checkpoint && serverModel.BranchId == checkpoint.Snapshot.BranchId
            && Represents(serverModel, new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// The accepted base: the checkpoint's branch, at a later revision, or at its revision with
    /// the same source.
    /// </summary>
    public bool MaySubmitAgainst(ModelSnapshot serverModel)
    {
        ArgumentNullException.ThrowIfNull(serverModel);
        if (_checkpoint is not { } checkpoint) return false;
        var saved = checkpoint.Snapshot;
        return serverModel.BranchId == saved.BranchId
            && serverModel.ContentRevision is { } revision && saved.ContentRevision is { } savedRevision
            && (revision > savedRevision || revision == savedRevision && serverModel.BaseHash == saved.BaseHash);
    }

    /// <summary>
    /// Whether the model is at or past the receipt on its branch and represents every effect the
    /// server took; changes it did not take are not looked for.
    /// </summary>
    public bool ReflectedBy(ModelSnapshot serverModel, ModelReceipt receipt, IReadOnlySet<string> notTaken)
    {
        ArgumentNullException.ThrowIfNull(serverModel);
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(notTaken);
        return serverModel.BranchId == receipt.BranchId
            && serverModel.ContentRevision is { } revision && revision >= receipt.ContentRevision
            && Represents(serverModel, notTaken);
    }

    private bool Represents(ModelSnapshot serverModel, IReadOnlySet<string> notTaken)
    {
        var entities = new Dictionary<string, WireEntity>(StringComparer.Ordinal);
        foreach (var entity in serverModel.Entities)
            if (entity.Name is { } name) entities.TryAdd(name, entity);
        if (!DeletionsAbsentFrom(serverModel, [.. Deleted.Where(entry => !Names(entry).Any(notTaken.Contains))]))
            return false;
        foreach (var change in Changes)
        {
            if (Names(change.Entry).Any(notTaken.Contains)) continue;
            if (!entities.TryGetValue(change.Entry.SourceName, out var entity)) return false;
            foreach (var (field, value) in change.PostedFields)
                if (!entity.Data.TryGetProperty(field, out var held) || !Holds(field, value, held))
                    return false;
        }
        if (Additions.Count == 0) return true;
        var commands = ForwardTranslator.CommandsBySourceName(serverModel);
        return Additions.All(addition => notTaken.Contains(addition.Spec.Name)
            || entities.TryGetValue(addition.Spec.Name, out var entity)
                && commands.TryGetValue(addition.Spec.Name, out var command)
                && addition.ReflectedBy(entity, command));
    }

    /// <summary>
    /// A posted value is held when the entity's value is equivalent, read through a lone
    /// <c>value</c> wrapper; an object is held when every posted property is.
    /// </summary>
    private static bool Holds(string field, JsonElement posted, JsonElement held)
    {
        if (held.ValueKind == JsonValueKind.Object && posted.ValueKind != JsonValueKind.Object
            && held.TryGetProperty("value", out var nested))
            held = nested;
        if (posted.ValueKind == JsonValueKind.Object)
            return held.ValueKind == JsonValueKind.Object && posted.EnumerateObject().All(property =>
                held.TryGetProperty(property.Name, out var value) && Holds(field, property.Value, value));
        return ReverseReadValue.Equivalent(field, posted, held);
    }

    private static HashSet<string> EntityNames(ModelSnapshot model)
        => model.Entities.Where(entity => entity.Name is not null).Select(entity => entity.Name!)
            .ToHashSet(StringComparer.Ordinal);

    private static Dictionary<string, JsonElement> ReadFields(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.EnumerateObject()
            .ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.Ordinal);
    }

    /// <summary>Fields read now that were not read before or whose reading is no longer equivalent.</summary>
    private static IReadOnlyDictionary<string, JsonElement> ChangedFields(string acceptedJson, string currentJson)
    {
        var before = ReadFields(acceptedJson);
        return ReadFields(currentJson)
            .Where(field => !before.TryGetValue(field.Key, out var was)
                || !ReverseReadValue.Equivalent(field.Key, was, field.Value))
            .ToDictionary(field => field.Key, field => field.Value, StringComparer.Ordinal);
    }
}
