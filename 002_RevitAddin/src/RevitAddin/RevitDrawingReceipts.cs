/*
 * Records in Revit extensible storage which native elements a drawing request produced, and later
 * checks whether those elements still belong to that request. Write creates a DataStorage element
 * holding the receipt as JSON. It also stamps the target and each related element with a mark
 * pairing the element's own UniqueId with the storage's UniqueId. Read parses a receipt back from
 * a storage element and rejects inconsistent ones. Status reloads every referenced element and
 * uses TargetKind, RelatedKind and Matches to report "deleted", "surviving" or "conflict".
 */
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitAddin.Core;

namespace RevitAddin;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record NativeDrawingReceipt(
    string StorageUniqueId,
    string ProjectId,
    string SourceId,
    string Purpose,
    string Kind,
    string NativeUniqueId,
    string[] RelatedUniqueIds,
    string RequestHash,
    NativeDrawingPublication Publication);

internal static class RevitDrawingReceipts
{
    internal static readonly Guid ReceiptSchema = new("bdf22695-67f8-4fc5-9d85-3308060fa509");

    internal static readonly Guid ElementSchema = new("732e3b8e-fc27-4bb0-935d-1f25ee461f32");

    private const string Field = "record_json";

    internal const int MaximumReceipts = 4096;

    private const int MaximumReceiptCharacters = 16384;

    /// <summary>
    /// SHA-256 over the request's JSON, written as uppercase hex: 32 bytes give 64 characters,
    /// which is the exact length Read demands of RequestHash.
    /// </summary>
    internal static string Fingerprint(NativeDrawingSpec drawing) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            drawing, NativeDrawingRequest.JsonOptions)));

    internal static NativeDrawingReceipt? Read(DataStorage storage)
    {
        // Null means this document never got the receipt schema, or this storage element carries
        // no receipt entity.
        var schema = Schema.Lookup(ReceiptSchema);
        if (schema == null) return null;
        var entity = storage.GetEntity(schema);
        if (!entity.IsValid()) return null;
        var json = entity.Get<string>(Field);
        // The same character cap Write enforces, checked before the JSON is parsed.
        if (json.Length > MaximumReceiptCharacters)
            throw new InvalidOperationException("A native drawing receipt exceeds its storage limit.");
        var receipt = JsonSerializer.Deserialize<NativeDrawingReceipt>(json)
            ?? throw new InvalidOperationException("A native drawing receipt is empty.");
        // The receipt must name the storage element it sits on, so a receipt carried onto another
        // storage element is rejected. It may list at most 16 related ids, and its hash must have
        // the 64 characters that Fingerprint produces.
        if (receipt.StorageUniqueId != storage.UniqueId
            || string.IsNullOrWhiteSpace(receipt.NativeUniqueId)
            || string.IsNullOrWhiteSpace(receipt.ProjectId)
            || string.IsNullOrWhiteSpace(receipt.SourceId)
            || string.IsNullOrWhiteSpace(receipt.Purpose)
            || receipt.RelatedUniqueIds == null
            || receipt.RelatedUniqueIds.Length > 16
            || receipt.RequestHash is not { Length: 64 }
            || receipt.Publication == null
            || receipt.Publication.ProjectId != receipt.ProjectId
            || string.IsNullOrWhiteSpace(receipt.Publication.BranchId))
            throw new InvalidOperationException("A native drawing receipt has inconsistent identity.");
        return receipt;
    }

    internal static NativeDrawingReceipt Write(
        Document document,
        NativeDrawingRequest request,
        Element target,
        IReadOnlyList<Element> related,
        out DataStorage storage)
    {
        // The storage is created first because its UniqueId goes into the receipt and into every
        // element stamp.
        storage = DataStorage.Create(document);
        var receipt = new NativeDrawingReceipt(
            storage.UniqueId,
            request.Publication.ProjectId,
            request.Drawing.SourceId,
            request.Drawing.Purpose,
            request.Drawing.Kind,
            target.UniqueId,
            related.Select(static element => element.UniqueId).ToArray(),
            Fingerprint(request.Drawing),
            request.Publication);
        // The schema is created on first use and reused afterwards.
        var schema = Schema.Lookup(ReceiptSchema)
            ?? CreateSchema(ReceiptSchema, "FennoRaNativeDrawingReceipt");
        var entity = new Entity(schema);
        var json = JsonSerializer.Serialize(receipt);
        if (json.Length > MaximumReceiptCharacters)
            throw new InvalidOperationException("The native drawing receipt exceeds its storage limit.");
        entity.Set(Field, json);
        storage.SetEntity(entity);
        // Each stamped element now points back at this storage, which Matches later checks.
        Stamp(target, storage.UniqueId);
        foreach (var element in related)
            Stamp(element, storage.UniqueId);
        return receipt;
    }

    /// <summary>
    /// True only when the element is the receipt's target or one of its related ids (compared
    /// ordinally), and its stamp pairs its own UniqueId with this receipt's storage. An element
    /// restamped by a later receipt carries a different storage id and fails.
    /// </summary>
    internal static bool Matches(Element element, NativeDrawingReceipt receipt)
    {
        if (element.UniqueId != receipt.NativeUniqueId
            && !receipt.RelatedUniqueIds.Contains(element.UniqueId, StringComparer.Ordinal))
            return false;
        var schema = Schema.Lookup(ElementSchema);
        if (schema == null) return false;
        var entity = element.GetEntity(schema);
        return entity.IsValid()
            && entity.Get<string>(Field)
                == Mark(element.UniqueId, receipt.StorageUniqueId);
    }

    /// <summary>
    /// "deleted" is reported only when the target element is gone. A missing related element, a
    /// wrong class or a foreign stamp gives "conflict". For example, an elevation whose marker was
    /// deleted makes the lambda true, so the result is "conflict". With no related ids, Any is
    /// false and only the target decides.
    /// </summary>
    internal static string Status(Document document, NativeDrawingReceipt receipt)
    {
        var target = document.GetElement(receipt.NativeUniqueId);
        if (target == null) return "deleted";
        var targetValid = TargetKind(target, receipt.Kind) && Matches(target, receipt);
        var related = receipt.RelatedUniqueIds.Any(uid =>
        {
            var element = document.GetElement(uid);
            return element == null
                || !RelatedKind(element, receipt.Kind)
                || !Matches(element, receipt);
        });
        return targetValid && !related ? "surviving" : "conflict";
    }

    /// <summary>
    /// Maps a kind string to the Revit class it must be. View templates and placeholder sheets do
    /// not count. Unknown kinds return false, so Status reports them as "conflict".
    /// </summary>
    internal static bool TargetKind(Element target, string kind) => kind switch
    {
        "floor_plan" => target is ViewPlan v
            && v.ViewType == ViewType.FloorPlan && !v.IsTemplate,
        "ceiling_plan" => target is ViewPlan v
            && v.ViewType == ViewType.CeilingPlan && !v.IsTemplate,
        "elevation" => target is ViewSection v
            && v.ViewType == ViewType.Elevation && !v.IsTemplate,
        "three_d_view" => target is View3D v && !v.IsTemplate,
        "sheet" => target is ViewSheet v && !v.IsPlaceholder,
        "viewport" => target is Viewport,
        "schedule_placement" => target is ScheduleSheetInstance,
        "text_note" => target is TextNote,
        "tag" => target is IndependentTag || target is Autodesk.Revit.DB.Architecture.RoomTag,
        "dimension" => target is Dimension,
        _ => false,
    };

    /// <summary>
    /// Only elevations (their marker) and sheets (a title block) accept related elements. For any
    /// other kind, a listed related id makes Status return "conflict".
    /// </summary>
    internal static bool RelatedKind(Element element, string kind) => kind switch
    {
        "elevation" => element is ElevationMarker,
        "sheet" => RevitNativePreservation.IsTitleBlock(element),
        _ => false,
    };

    /// <summary>
    /// Setting an entity of the same schema replaces the element's earlier stamp.
    /// </summary>
    private static void Stamp(Element element, string storageUid)
    {
        var schema = Schema.Lookup(ElementSchema)
            ?? CreateSchema(ElementSchema, "FennoRaNativeDrawing");
        var entity = new Entity(schema);
        entity.Set(Field, Mark(element.UniqueId, storageUid));
        element.SetEntity(entity);
    }

    /// <summary>
    /// A two-string JSON array such as ["a","b"]; Matches compares it by exact string equality.
    /// </summary>
    private static string Mark(string nativeUid, string storageUid)
        => JsonSerializer.Serialize(new[] { nativeUid, storageUid });

    /// <summary>
    /// Both schemas have one public string field with the same name, so Read, Matches and Stamp all
    /// use Field.
    /// </summary>
    private static Schema CreateSchema(Guid guid, string name)
    {
        var builder = new SchemaBuilder(guid);
        builder.SetSchemaName(name);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("FennoRa");
        builder.AddSimpleField(Field, typeof(string));
        return builder.Finish();
    }
}
