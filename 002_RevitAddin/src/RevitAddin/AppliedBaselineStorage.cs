/*
 * Persists a map of AppliedBaselineRecord keyed by string as one serialized string, held in an
 * Extensible Storage entity on the document's ProjectInformation element. Read looks up the schema
 * by its fixed GUID, fetches the string and parses it through AppliedBaselineCodec, caching the
 * parse in a StampedMemo. Write serializes the whole map and replaces the entity, creating the
 * schema on first use, so it must run inside an open transaction, as Revit requires for any
 * document change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

public static class AppliedBaselineStorage
{
    public const string SchemaName = "FennoRaAppliedBaselines";
    public const string DataFieldName = "baselines_json";
    // Stable ExtensibleStorage type GUID: a finalized code constant for this
    // project-internal schema and never generated or changed by build code.
    // Keeping it stable preserves records stored in current Lanlafen AI projects.
    public static readonly Guid SchemaGuid = new("3c1f9d84-52b6-4e0a-8f2d-b7a94c6e0d15");

    internal static long ParseCount => ParsedPayload.Reads;
    private static readonly StampedMemo<int, string, ParsedBaselines> ParsedPayload = new();
    /// <summary>
    /// A shared read-only empty map, returned whenever no payload is stored, so callers never
    /// receive null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AppliedBaselineRecord> Empty =
        new ReadOnlyDictionary<string, AppliedBaselineRecord>(
            new Dictionary<string, AppliedBaselineRecord>(StringComparer.Ordinal));

    /// <summary>
    /// Warnings are kept beside the records so that a cached parse can still replay them to each
    /// caller.
    /// </summary>
    private sealed record ParsedBaselines(
        IReadOnlyDictionary<string, AppliedBaselineRecord> Records,
        string[] Warnings);

    public static IReadOnlyDictionary<string, AppliedBaselineRecord> Read(
        Document document, Action<string>? warn = null)
        => Read(document, out _, warn);

    internal static IReadOnlyDictionary<string, AppliedBaselineRecord> Read(
        Document document, out string payload, Action<string>? warn = null)
    {
        payload = ReadPayload(document);
        if (string.IsNullOrWhiteSpace(payload))
        {
            // A missing or blank payload clears the cached parse, so a later payload is parsed
            // afresh rather than matched against a stale entry.
            ParsedPayload.Clear();
            return Empty;
        }
        // The out parameter is copied to a local because a lambda cannot capture an out parameter.
        var presentPayload = payload;
        // The memo is always called with key 0 and the payload text, and Parse runs only when the
        // memo cannot reuse its stored result.
        var parsed = ParsedPayload.Get(0, presentPayload, () => Parse(presentPayload));
        // Warnings are replayed on every call, including calls answered from the cache.
        if (warn is not null)
            foreach (var issue in parsed.Warnings)
                warn(issue);
        return parsed.Records;
    }

    private static string? ReadPayload(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var schema = Schema.Lookup(SchemaGuid);
        // No registered schema means no entity can exist, so the lookup yields null, the same as a
        // document that has none.
        var entity = schema is null ? null : document.ProjectInformation.GetEntity(schema);
        if (entity is null || !entity.IsValid())
            return null;
        return entity.Get<string>(DataFieldName);
    }

    private static ParsedBaselines Parse(string payload)
    {
        var warnings = new List<string>();
        var records = AppliedBaselineCodec.Deserialize(payload, warnings.Add);
        return new ParsedBaselines(
            new ReadOnlyDictionary<string, AppliedBaselineRecord>(
                new Dictionary<string, AppliedBaselineRecord>(records, StringComparer.Ordinal)),
            warnings.ToArray());
    }

    public static void Write(
        Document document,
        IReadOnlyDictionary<string, AppliedBaselineRecord> baselines)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(baselines);
        WritePayload(document, AppliedBaselineCodec.Serialize(baselines));
    }

    internal static void WritePayload(Document document, string payload)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(payload);
        // The schema is created only when this session has none registered under the GUID.
        var schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
        // Each write stores a fresh entity holding the full serialized map, never a partial
        // update.
        var entity = new Entity(schema);
        entity.Set(DataFieldName, payload);
        document.ProjectInformation.SetEntity(entity);
    }

    private static Schema CreateSchema()
    {
        // Using the same GUID lets the Schema.Lookup calls in ReadPayload and WritePayload find
        // the schema built here.
        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(DataFieldName, typeof(string));
        return builder.Finish();
    }
}
