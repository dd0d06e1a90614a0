using System.Net;

using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The add-in's held model (ADR 14, the reference client's SessionModel shape): the last
/// assembled snapshot, its per-entity digests in order, the list hash, the removal-column
/// hash. The per-entity digests are the change-set request cursor and the run target of
/// the next merge; the list hash is the merge's verification target (byte-equal or
/// refuse); the removal hash is what a preserved removals_hash must still equal.
/// </summary>
public sealed class HeldModel
{
    /// <summary>
    /// Only Hold and TryMerge construct this. Both keep Digests index-aligned with
    /// Snapshot.Entities, which the copy runs in TryMerge depend on.
    /// </summary>
    private HeldModel(string sessionId, ModelSnapshot snapshot, IReadOnlyList<byte[]> digests, string entitiesHash, string? removalsHash)
    {
        SessionId = sessionId;
        Snapshot = snapshot;
        Digests = digests;
        EntitiesHash = entitiesHash;
        RemovalsHash = removalsHash;
    }

    public string SessionId { get; }

    public ModelSnapshot Snapshot { get; }

    public IReadOnlyList<byte[]> Digests { get; }

    public string EntitiesHash { get; }

    public string? RemovalsHash { get; }

    public static HeldModel Hold(string sessionId, ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Materialized once, so Digests[i] is the digest of Snapshot.Entities[i].
        var digests = snapshot.Entities.Select(EntityDigest.Of).ToArray();
        return new HeldModel(sessionId, snapshot, digests, EntityDigest.ListHash(digests), EntityDigest.RemovalsHash(snapshot.DeclaredRemovals));
    }

    /// <summary>
    /// Apply a change set over this base — the reference client's SessionModel.Merge
    /// contract, fail-closed: the base must be this list (since_entities_hash byte
    /// equal); entity runs APPEND in order (an inserted run carries its verbatim
    /// wire records, a reused run copies held entities from the base). The merged list
    /// is verified against the served entities_hash. A shipped removal column is installed
    /// once its hash matches the served removals_hash; when the service omitted the removal
    /// entries, the held column is kept, provided the served hash is the held one. Any
    /// mismatch refuses the merge, and the caller falls back to a full fetch.
    /// </summary>
    public HeldModel? TryMerge(ModelChangeSet changeSet, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        // An ordinal compare against the held list hash. A base from any other list is refused
        // before any run is read.
        if (changeSet.SinceEntitiesHash != EntitiesHash)
        {
            refusal = "the change set's base " + changeSet.SinceEntitiesHash + " is not the held list " + EntitiesHash;
            return null;
        }
        if (changeSet.Snapshot is null || changeSet.Snapshot.Entities is null || changeSet.Runs is null)
        {
            refusal = "the change set is missing snapshot, entities, or runs";
            return null;
        }
        // Entities may arrive only through runs. Header entities would otherwise be silently
        // replaced by the merged list.
        if (changeSet.Snapshot.Entities.Count != 0)
        {
            refusal = "the change set's header carries entities";
            return null;
        }
        var entities = new List<WireEntity>();
        var digests = new List<byte[]>();
        foreach (var run in changeSet.Runs)
        {
            // An inserted run carries only entities, and at least one. A null run, or an empty run
            // without copy_from, falls through to the refusal below.
            if (run?.CopyFrom is null && run?.Count is null && run?.Entities is { Count: > 0 } inserted)
            {
                // Checked before hashing, because EntityDigest.Of frames Type and cannot take a
                // null entity or type.
                if (inserted.Any(entity => entity is null || entity.Type is null))
                {
                    refusal = "an inserted entity run contains a null entity or missing type";
                    return null;
                }
                entities.AddRange(inserted);
                digests.AddRange(inserted.Select(EntityDigest.Of));
            }
            else if (run?.CopyFrom is { } copyFrom && run?.Count is { } count
                    && run?.Entities is null && copyFrom >= 0 && count >= 1
                    && copyFrom <= Snapshot.Entities.Count - count)
            {
                // The guard above bounds copyFrom + count by the held count, so i stays in range.
                // Held digests are reused as-is rather than recomputed.
                for (var i = (int)copyFrom; i < copyFrom + count; i++)
                {
                    entities.Add(Snapshot.Entities[i]);
                    digests.Add(Digests[i]);
                }
            }
            else
            {
                refusal = $"malformed or out-of-bounds run (copy_from={run?.CopyFrom}, count={run?.Count}, "
                    + $"entities={run?.Entities?.Count}) over {Snapshot.Entities.Count} held entities";
                return null;
            }
        }

        // Even well-formed runs are accepted only if the rebuilt digest list hashes byte-equal to
        // the served entities_hash.
        var merged = EntityDigest.ListHash(digests);
        if (merged != changeSet.EntitiesHash)
        {
            refusal = "the merged list hashes to " + merged + ", not the served " + changeSet.EntitiesHash;
            return null;
        }

        var column = changeSet.Snapshot.DeclaredRemovals;
        string? removalsHash;
        // "== true" treats a null flag the same as false, so removals are expected in the change
        // set.
        if (changeSet.RemovalsOmitted == true)
        {
            // The service omitted the removal entries: the change set's column must be empty and
            // the served hash must be the held column's hash; the held entries are installed and
            // the held hash carries over.
            if (column is not { Entities: { Count: 0 } } || Snapshot.DeclaredRemovals is null || RemovalsHash is null
                || changeSet.RemovalsHash != RemovalsHash)
            {
                refusal = "the change set omits removal entries " + changeSet.RemovalsHash + ", not the held " + RemovalsHash;
                return null;
            }
            // The change set's column fields are kept, and only its entries are replaced with the
            // held ones.
            column = column with { Entities = Snapshot.DeclaredRemovals.Entities };
            removalsHash = RemovalsHash;
        }
        else
        {
            // A null entry is refused before hashing, which would otherwise reach RemovalOf with
            // null.
            if (column?.Entities is not null && column.Entities.Any(entry => entry is null))
            {
                refusal = "the shipped removal entries contain a null element";
                return null;
            }

            // An absent column hashes to null. It then matches only a null served hash, so a
            // column shipped against a null served hash is refused.
            removalsHash = EntityDigest.RemovalsHash(column);
            if (removalsHash != changeSet.RemovalsHash)
            {
                refusal = "the shipped removal entries hash to " + removalsHash + ", not the served " + changeSet.RemovalsHash;
                return null;
            }
        }

        refusal = null;
        // The digests list passed here is the same one hashed into merged, so the new base stays
        // aligned.
        return new HeldModel(SessionId, changeSet.Snapshot with { Entities = entities, DeclaredRemovals = column }, digests, merged, removalsHash);
    }
}

/// <summary>A decoded model-changes response (ADR 14): the change set, or the bare
/// status that declines the incremental.</summary>
public sealed record ModelChangesReply(ModelChangeSet? ChangeSet, HttpStatusCode Status);

/// <summary>
/// The add-in's incremental model read (ADR 14, the reference client's PushModelAsync
/// SessionModel contract, inverted for import): with a bound session's held base, the
/// change set is requested and merged — honoring every service-served
/// decline with the full read; falling back to that full read (held and all) on any
/// transport, contract, or merge refusal: an unreadable base is unreadable, never a
/// guessed merge.
/// </summary>
public sealed class IncrementalModelReader
{
    private readonly Action<string> _info;
    private readonly Action<Exception?, string> _warn;
    private HeldModel? _held;

    public IncrementalModelReader(Action<string> info, Action<Exception?, string> warn)
    {
        _info = info ?? throw new ArgumentNullException(nameof(info));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    /// <summary>
    /// The model for this load: merged from the held base when the held base is the
    /// session's own and the service serves a valid change set, fetched whole otherwise.
    /// Only a confirmed success changes a held base — a failed request holds the previous one.
    /// </summary>
    public Task<ModelSnapshot> ReadAsync(ServiceClient client, string sessionId, string sessionToken, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        return ReadAsync(
            sessionId,
            c => client.GetModelAsync(sessionId, sessionToken, c),
            (since, sinceRemovals, c) => client.GetModelChangesAsync(sessionId, sessionToken, since, sinceRemovals, c),
            (digests, since, sinceRemovals, c) => client.ResumeModelChangesAsync(sessionId, sessionToken, digests, since, sinceRemovals, c),
            ct);
    }

    // The protocol logic over injected fetches: the change set first when a base is held,
    // the full read when it is not or the change set fails.
    public async Task<ModelSnapshot> ReadAsync(
        string sessionId,
        Func<CancellationToken, Task<ModelSnapshot>> readFull,
        Func<string, string?, CancellationToken, Task<ModelChangesReply>> readChanges,
        Func<IReadOnlyList<byte[]>, string, string?, CancellationToken, Task<ModelChangesReply>> resumeChanges,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(readFull);
        ArgumentNullException.ThrowIfNull(readChanges);
        ArgumentNullException.ThrowIfNull(resumeChanges);
        // A single reference swap without a lock. Two concurrent reads each fetch, and whichever
        // writes last becomes the held base.
        var held = Volatile.Read(ref _held);
        // A base held for a different session is never merged; it goes straight to the full read.
        if (held is not null && held.SessionId == sessionId && await TryReadChangesAsync(held, readChanges, resumeChanges, ct).ConfigureAwait(false) is { } advanced)
        {
            Volatile.Write(ref _held, advanced);
            return advanced.Snapshot;
        }

        // If the full read throws, the held base is left as it was. Only a completed read replaces
        // it.
        var snapshot = await readFull(ct).ConfigureAwait(false);
        Volatile.Write(ref _held, HeldModel.Hold(sessionId, snapshot));
        return snapshot;
    }

    private async Task<HeldModel?> TryReadChangesAsync(
        HeldModel held,
        Func<string, string?, CancellationToken, Task<ModelChangesReply>> readChanges,
        Func<IReadOnlyList<byte[]>, string, string?, CancellationToken, Task<ModelChangesReply>> resumeChanges,
        CancellationToken ct)
    {
        var reply = await TryFetchAsync(() => readChanges(held.EntitiesHash, held.RemovalsHash, ct), "change set read").ConfigureAwait(false);
        // Only a bare 409 triggers the resume, which sends every held digest. Any other reply
        // continues as is.
        if (reply is { ChangeSet: null, Status: HttpStatusCode.Conflict })
        {
            _info($"[model] the service no longer holds the base (HTTP 409); sending {held.Digests.Count} held digests");
            reply = await TryFetchAsync(() => resumeChanges(held.Digests, held.EntitiesHash, held.RemovalsHash, ct), "change set resume").ConfigureAwait(false);
        }

        // Null means the fetch already failed and was warned.
        if (reply is null)
            return null;
        if (reply.ChangeSet is null)
        {
            var decline = "[model] no change set (HTTP " + (int)reply.Status + "); reading the full model";
            // 404 and 413 are expected declines and are logged as info. Any other bare status is
            // warned.
            if (reply.Status is HttpStatusCode.NotFound or HttpStatusCode.RequestEntityTooLarge)
                _info(decline);
            else
                _warn(null, decline);
            return null;
        }

        var advanced = held.TryMerge(reply.ChangeSet, out var refusal);
        if (advanced is null)
        {
            _warn(null, "[model] change set refused (" + refusal + "); reading the full model");
            return null;
        }

        // Runs are known non-null here because TryMerge refused null runs. Only inserted entities
        // count as re-sent.
        var resent = reply.ChangeSet.Runs.Sum(run => run.Entities?.Count ?? 0);
        _info($"[model] change set merged: {reply.ChangeSet.Runs.Count} run(s), {resent} of {advanced.Snapshot.Entities.Count} entities re-sent, "
            + $"removals {(reply.ChangeSet.RemovalsOmitted == true ? "reused" : "shipped")}, {DescribeCause(reply.ChangeSet.Snapshot)}");
        return advanced;
    }

    // The cause of the revision the change set reached (ADR 18 item 4): the kind the service
    // stamped on the snapshot and the source revision a named import restored from.
    private static string DescribeCause(ModelSnapshot snapshot)
        => snapshot.RestoredFrom is { } source
            ? "cause " + (snapshot.Cause ?? "unstated") + " from " + source
            : "cause " + (snapshot.Cause ?? "unstated");

    // A cancellation propagates as the command's outcome; any other failure — a timeout
    // included — is warned and answered with null, so the caller reads the full model.
    private async Task<ModelChangesReply?> TryFetchAsync(Func<Task<ModelChangesReply>> fetch, string what)
    {
        try
        {
            return await fetch().ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (ex.InnerException is not TimeoutException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _warn(ex, $"[model] {what} failed; reading the full model");
            return null;
        }
    }

    /// <summary>Drop the held base.</summary>
    public void Reset() => _held = null;
}
