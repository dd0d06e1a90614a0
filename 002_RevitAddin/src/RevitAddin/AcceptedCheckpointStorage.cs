/*
 * Keeps an accepted checkpoint as JSON on the document's project information through Revit
 * extensible storage. When the encoded payload fits in one chunk it uses a single-string schema;
 * otherwise it uses a schema holding a chunk array plus a digest, and it deletes whichever of the
 * two entities was not written. Reads prefer the chunked entity and fall back to the single-string
 * one. A static single-entry cache, keyed by the stored value and chunk list, remembers the last
 * parsed checkpoint or the last FormatException so an unchanged payload is not decoded again.
 * Write primes that cache and then confirms through Read, and it needs an open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Revit-native home of the accepted checkpoint. The checkpoint is stored on the
/// document's project information, so it travels with the saved project and
/// cannot diverge from its document.
/// </summary>
public static class AcceptedCheckpointStorage
{
    public static readonly Guid SchemaGuid = new("e09fe3cb-b812-48b4-8a77-e08284790cd0");
    public static readonly Guid ChunkSchemaGuid = new("c948f4cb-37d6-4f7a-aa44-d37d2bf42762");
    /// <summary>
    /// Both schemas are listed so RetireForFreshImport can delete either stored form.
    /// </summary>
    internal static readonly IReadOnlySet<Guid> SchemaGuids =
        new HashSet<Guid> { SchemaGuid, ChunkSchemaGuid };
    public const string DataFieldName = "checkpoint_json";
    public const string ChunksFieldName = "checkpoint_chunks";
    public const string DigestFieldName = "payload_sha256";
    /// <summary>
    /// Passed to EncodeChunks as the size limit; an encoding that yields more than one chunk is
    /// written with the chunk schema.
    /// </summary>
    public const int MaximumCharacters = 16777216;
    /// <summary>
    /// _lastParsed and _lastReadFailure describe the payload identified by _lastStoredValue and
    /// _lastChunks, so all four are updated together.
    /// </summary>
    private static AcceptedCheckpoint? _lastParsed;
    private static string? _lastStoredValue;
    private static IReadOnlyList<string>? _lastChunks;
    private static FormatException? _lastReadFailure;
    /// <summary>
    /// These counters are only ever increased, and only in ReadStored.
    /// </summary>
    internal static long ParseCount { get; private set; }
    internal static long PayloadReadCount { get; private set; }
    internal static long PayloadCharactersRead { get; private set; }

    /// <summary>
    /// Returns null both when nothing is stored and when the stored checkpoint is retired for this
    /// document's key and bound project.
    /// </summary>
    public static AcceptedCheckpoint? Read(Document document)
    {
        var stored = ReadStored(document);
        return stored is null || IsRetired(document, stored) ? null : stored;
    }

    public static bool IsRetired(Document document, AcceptedCheckpoint stored)
    {
        // If no save-invariant key can be derived, the checkpoint is treated as not retired.
        var key = RevitDocumentKeys.SaveInvariantKeyFor(document, Serilog.Log.Logger);
        return key is not null && stored.IsRetiredBy(key, ProjectBinding.ReadBoundProjectId(document));
    }

    public static AcceptedCheckpoint? ReadStored(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var chunkSchema = Schema.Lookup(ChunkSchemaGuid);
        var chunkEntity = chunkSchema is null ? null : document.ProjectInformation.GetEntity(chunkSchema);
        // The chunked entity takes precedence; if both entities exist, the single-string one is
        // ignored.
        var hasChunkEntity = chunkEntity is not null && chunkEntity.IsValid();
        var schema = Schema.Lookup(SchemaGuid);
        var entity = schema is null ? null : document.ProjectInformation.GetEntity(schema);
        if (!hasChunkEntity && (entity is null || !entity.IsValid()))
            return null;
        // In chunked form the stored value is the digest, not the payload; in single form it is
        // the encoded payload itself.
        var storedValue = hasChunkEntity
            ? chunkEntity!.Get<string>(DigestFieldName)
            : entity!.Get<string>(DataFieldName);
        // A null chunk list marks the single-string form and later selects Decode rather than
        // DecodeChunks.
        var chunks = hasChunkEntity
            ? chunkEntity!.Get<IList<string>>(ChunksFieldName).ToArray()
            : null!;
        // Counted before the cache check, so cache hits count too; a stored value of 4 characters
        // with chunks of 10 and 5 adds 19.
        PayloadReadCount++;
        PayloadCharactersRead += storedValue.Length + (chunks is null ? 0 : chunks.Sum(chunk => (long)chunk.Length));
        var cachedStored = _lastParsed;
        // On a hit the cached failure is rethrown without decoding again; a hit with neither a
        // checkpoint nor a failure falls through to decode.
        if (CachedPayloadMatches(storedValue, chunks))
        {
            if (_lastReadFailure is { } failure)
                throw failure;
            if (cachedStored is not null)
                return cachedStored;
        }
        try
        {
            var checkpointJson = chunks is null
                ? CheckpointStorageCodec.Decode(storedValue)
                : CheckpointStorageCodec.DecodeChunks(chunks, storedValue);
            // If the decoded JSON equals the cached checkpoint's JSON, that object is reused
            // without parsing, and the cache is rekeyed to the current payload.
            if (cachedStored is not null
                && string.Equals(cachedStored.ToJson(), checkpointJson, StringComparison.Ordinal))
            {
                _lastStoredValue = storedValue;
                _lastChunks = chunks;
                return cachedStored;
            }
            // Counts only full parses, not cache reuse.
            ParseCount++;
            var parsed = StoredProjectProblem.ReadCheckpoint(checkpointJson);
            _lastParsed = parsed;
            _lastStoredValue = storedValue;
            _lastChunks = chunks;
            _lastReadFailure = null;
            return parsed;
        }
        catch (FormatException ex)
        {
            // Only FormatException is cached against this payload; any other exception propagates
            // and leaves the cache as it was.
            _lastParsed = null;
            _lastStoredValue = storedValue;
            _lastChunks = chunks;
            _lastReadFailure = ex;
            throw;
        }
    }

    /// <summary>
    /// The single and chunked forms never match each other, because one has a null chunk list and
    /// the other does not.
    /// </summary>
    private static bool CachedPayloadMatches(string storedValue, IReadOnlyList<string>? chunks)
    {
        if (!string.Equals(_lastStoredValue, storedValue, StringComparison.Ordinal))
            return false;
        return chunks is null
            ? _lastChunks is null
            : _lastChunks is not null && chunks.SequenceEqual(_lastChunks, StringComparer.Ordinal);
    }

    public static void Write(Document document, AcceptedCheckpoint checkpoint)
        => Write(document, checkpoint, null);

    /// <summary>
    /// Publishes the checkpoint, optionally timestamping each publication step.
    /// <paramref name="phases"/> is null on the release path; the diagnostic
    /// harness supplies one so the steps show up as separate slices.
    /// </summary>
    internal static void Write(
        Document document,
        AcceptedCheckpoint checkpoint,
        PassPhaseTimes? phases)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(checkpoint);
        phases?.Mark("checkpoint.enter");
        // Both this guard and the IsModifiable check must pass before anything is read or written.
        RevitDocumentWriteGuard.Demand(document);
        if (!document.IsModifiable)
            throw new InvalidOperationException(
                "Checkpoint requires the native operation's open transaction.");
        // Local accepted state is monotonic: a stale write may not move it back.
        var stored = ReadStored(document);
        phases?.Mark("checkpoint.previousRead");
        checkpoint.ValidateReplacementOf(stored, ProjectBinding.ReadBoundProjectId(document));
        // Every inventory element must still exist and carry exactly the accepted VersionGuid;
        // missing and changed elements raise the same exception.
        foreach (var entry in checkpoint.Inventory)
        {
            var element = document.GetElement(entry.NativeUniqueId);
            if (element is not null)
            {
                var actual = NativeVersion(element);
                var accepted = checkpoint.NativeVersions[entry.NativeUniqueId];
                if (actual == accepted) continue;
            }
            throw new InvalidOperationException(
                "An accepted native element disappeared before checkpoint publication.");
        }
        phases?.Mark("checkpoint.validate");
        var json = checkpoint.ToJson();
        var encoded = CheckpointStorageCodec.EncodeChunks(json, MaximumCharacters);
        phases?.Mark("checkpoint.encode");
        // One chunk goes into checkpoint_json under SchemaGuid; three chunks go into the array
        // field, together with the digest, under ChunkSchemaGuid.
        var split = encoded.Chunks.Count > 1;
        var destinationGuid = split ? ChunkSchemaGuid : SchemaGuid;
        var retiredSourceGuid = split ? SchemaGuid : ChunkSchemaGuid;
        // The schema is created on first use when it is not yet registered.
        var entity = new Entity(
            Schema.Lookup(destinationGuid) ??
            (split ? CreateChunkSchema() : CreateSchema()));
        if (split)
        {
            entity.Set(
                ChunksFieldName, (IList<string>)encoded.Chunks.ToList());
            entity.Set(DigestFieldName, encoded.Sha256);
        }
        else
        {
            entity.Set(DataFieldName, encoded.Chunks[0]);
        }
        document.ProjectInformation.SetEntity(entity);
        // Removing the other form keeps a stale entity from being read, since readers prefer the
        // chunked one.
        var oldSchema = Schema.Lookup(retiredSourceGuid);
        if (oldSchema is not null)
            document.ProjectInformation.DeleteEntity(oldSchema);
        phases?.Mark("checkpoint.nativeSet");
        // With the cache primed to exactly the strings just set, the readback returns this
        // checkpoint without decoding; the comparison then fails mainly when Read returns null,
        // for example because the checkpoint counts as retired.
        _lastParsed = checkpoint;
        _lastReadFailure = null;
        _lastStoredValue = split ? encoded.Sha256 : encoded.Chunks[0];
        _lastChunks = split ? encoded.Chunks : null;
        if (Read(document)?.ToJson() != json)
            throw new InvalidOperationException(
                "Native checkpoint readback did not confirm the accepted bundle.");
        phases?.Mark("checkpoint.readback");
    }

    /// <summary>
    /// Returns the element's VersionGuid, or null when the element does not expose one.
    /// </summary>
    public static Guid? NativeVersion(Element element)
    {
        // The VersionGuid getter can throw InvalidOperationException, which is mapped to null;
        // Write compares these nullable values directly.
        try { return element.VersionGuid; }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes both entities, so ReadStored afterwards returns null before the cache is ever
    /// consulted.
    /// </summary>
    internal static void RetireForFreshImport(Document document)
    {
        if (!document.IsModifiable)
            throw new InvalidOperationException("Retiring a checkpoint requires an open transaction.");
        foreach (var guid in SchemaGuids)
        {
            var schema = Schema.Lookup(guid);
            if (schema is not null)
                document.ProjectInformation.DeleteEntity(schema);
        }
    }

    /// <summary>
    /// Single-string schema used when the payload fits in one chunk; Finish registers it under
    /// SchemaGuid.
    /// </summary>
    private static Schema CreateSchema()
    {
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName("FennoRaAcceptedCheckpoint");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(DataFieldName, typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Chunked schema pairing the string array with the digest field that ReadStored uses as its
    /// cache key.
    /// </summary>
    private static Schema CreateChunkSchema()
    {
        var builder = new SchemaBuilder(ChunkSchemaGuid);
        builder.SetSchemaName("FennoRaAcceptedCheckpointChunks");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddArrayField(ChunksFieldName, typeof(string));
        builder.AddSimpleField(DigestFieldName, typeof(string));
        return builder.Finish();
    }
}
